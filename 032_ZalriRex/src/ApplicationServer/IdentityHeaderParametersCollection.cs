namespace ZalriRex.ApplicationServer {
  /// <summary>
  /// This class defines the header parameters that are applicable to the identity SIP Headers.
  /// </summary>
  public class IdentityHeaderParametersCollection : HeaderParametersCollection {
    /// <summary>
    /// Splits the parameter text into named parameters; the tag is looked up among them by its
    /// parameter name.
    /// </summary>
    public IdentityHeaderParametersCollection(string rawstring) : base(rawstring) {
    }
    public IdentityHeaderParametersCollection() {
    }

    /// <summary>
    /// Null when no tag exists. Setting it replaces the value of an existing tag rather than adding
    /// a second one.
    /// </summary>
    public string Tag {
      get {       HeaderParameter obj;       m_Params.TryGetValue(TagHeaderParameter.ParamName, out obj);       if (obj != null)         return obj.Value;       else         return null;     }     set {       if (!m_Params.ContainsKey(TagHeaderParameter.ParamName))         m_Params[TagHeaderParameter.ParamName] = new TagHeaderParameter(value);       else         m_Params[TagHeaderParameter.ParamName].Value = value;     }
    }
  }

}
