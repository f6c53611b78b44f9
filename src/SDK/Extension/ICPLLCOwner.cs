using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The extension that SDK devices publish to: the host's named properties and commands of its
    /// entity, and its licence state.
    /// </summary>
    public interface ICPLLCOwner {
        Dictionary<string, object> Properties { get; }
        Dictionary<string, Action<object>> Commands { get; }
        bool isLicensed { get; }
    }
}
