namespace ZalriRex.Shared
{
    /// <summary>
    /// Base of the settings classes that are read from a settings file and shown in a property
    /// grid (ElmeVexConfig): the settings themselves and their reading are in the derived class.
    /// </summary>
    public abstract class ConfigBase
    {
    }
}
