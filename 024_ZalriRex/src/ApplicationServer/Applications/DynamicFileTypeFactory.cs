using System;

using NCS;

namespace ZalriRex.ApplicationServer.Applications
{
  /// <summary>
  /// Factory for the DynamicFile application.
  /// </summary>
  public class DynamicFileTypeFactory : IApplicationServerTypeFactory
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    public DynamicFileTypeFactory()
    {
    }

    #region IApplicationServerTypeFactory Members
    /// <summary>
    /// Return the type this factory creates.
    /// </summary>
    /// <returns></returns>
    public Type GetRealType()
    {
      // Must name the same type that CreateInstance returns.
      return typeof(DynamicFile);
    }

    /// <summary>
    /// Create an instance and return it.
    /// </summary>
    /// <returns></returns>
    public object CreateInstance(object[] activationData)
    {
      // Every call returns a new DynamicFile.
      return new DynamicFile();
    }
    #endregion
  }
}
