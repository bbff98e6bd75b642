namespace ZalriRex.ApplicationServer.Configuration
{
  /// <summary>
  /// How a device shows a popup (devicesfeatures.config "popuptype", parsed ignoring case)
  /// </summary>
  public enum PopupCapabilities {
    None = 0
  }
}
