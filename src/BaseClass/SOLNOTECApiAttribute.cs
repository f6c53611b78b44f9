using System;

namespace SOLNOTEC.BaseClass
{
  /// <summary>
  /// Names a model class for the API.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class SOLNOTECApiAttribute : Attribute
  {
    private readonly string _name;

    public SOLNOTECApiAttribute(string name)
    {
      this._name = name;
    }

    public string name { get { return this._name; } }
  }
}
