/*
 * Observable collection of chart pieces with a helper that updates a piece's value by key.
 */
using NCSLib;
using System.Collections.ObjectModel;
using BelnoliaWpfControls;

namespace Belnolia.ClientV2
{
  public class ChartPieces : ObservableCollection<ChartPiece>
  {
    public void UpdateValue(string key, int newValue)
    {
      foreach (var piece in this.Items) {
        // Only the first piece with an equal key changes; an unknown key changes nothing and adds
        // no piece.
        if (piece.Key == key) {
          piece.Value = newValue;
          break;

        }
      }
    }
  }
}
