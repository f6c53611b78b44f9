/*
 * Surround mode state: the current mode, the modes offered, and a callback that selects one by
 * name.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
  [SOLNOTECApi("audioSurround")]
  public class SOLNOTECAudioSurround
  {
    public Action<string> onSetMode;

    public List<string> supportedModes { get; set; }

    public string mode { get; set; }
  }
}
