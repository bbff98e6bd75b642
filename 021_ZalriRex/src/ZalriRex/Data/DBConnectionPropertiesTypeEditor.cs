using System.Drawing.Design;

namespace ZalriRex.Data
{
    /// <summary>
    /// Property grid editor of a DBConnectionProperties setting: the connection string is edited
    /// as text, through DBConnectionPropertiesConverter.
    /// </summary>
    public class DBConnectionPropertiesTypeEditor : UITypeEditor
    {
    }
}
