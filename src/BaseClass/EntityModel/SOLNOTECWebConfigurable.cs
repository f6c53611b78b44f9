/*
 * Holds a URL string, empty by default, and a hasUrl flag that starts true; the class is tagged
 * with SOLNOTECApi("webConfigurable").
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.BaseClass.EntityModel
{
  [SOLNOTECApi("webConfigurable")]
  public class SOLNOTECWebConfigurable
  {
    private bool _hasUrl = true;
    private string _url = string.Empty;

    public bool hasUrl { get { return this._hasUrl; } set { this._hasUrl = value; } }

    public string url { get { return this._url; } set { this._url = value; } }
  }
}
