/*
 * Drives one receiver over a text protocol: outgoing commands go through a queue to the onSend
 * delegate, and incoming bytes are fed to Received. Received splits them into carriage-return
 * lines, parses each reply into a four-character command and a value, and stores it. It then hands
 * the value to JBLReceiver.apply and raises onValue/onUpdate. Link must run before the device is
 * usable: it builds the receiver, starts a guard timer that wakes and queries power until any
 * reply arrives, and starts polling whose timeouts re-query power and mark the device unavailable.
 * A single lock, _valueLock, guards the value table, the receive buffer, the counters and every
 * timer field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
  /// <summary>
  /// Owns the send queue, the reply parser and the timers, while JBLReceiver holds the capability
  /// model that callers see; the two reference each other.
  /// </summary>
  public class CPLLCJBL : IDisposable
  {
    public const int cDevice = 1;

    public Action<string> onConsole;

    public Action<string, Exception> onException;

    public Action<string> onSend;

    public Action<string, string> onValue;

    public Action<SOLNOTECBaseDevice> onAdd;

    public Action<SOLNOTECBaseDevice> onUpdate;

    /// <summary>
    /// Created once in the constructor and never replaced, so members that use it without a null
    /// check rely on that.
    /// </summary>
    private JBLReceiver _receiver;

    public JBLReceiver receiver
    {
      get { return this._receiver; }
    }

    private void setReceiver(JBLReceiver r) { this._receiver = r; }

    private bool _enabled = true;

    public bool enabled { get { return this._enabled; } set { this._enabled = value; } }

    private int _id;

    public int id { get { return this._id; } set { this._id = value; } }

    /// <summary>
    /// Also routes the receiver's console output to the same delegate, so both objects log through
    /// one sink.
    /// </summary>
    public void setConsole(Action<string> console)
    {
      this.onConsole = console;
      this.receiver.onConsole = console;
    }

    /**** Comms ****/
    private PCQueue<string> _queue;

    /// <summary>
    /// Shared by _values, _rxBuffer, _devicePoweredOn, _missed, _repeatTicks and all timer fields;
    /// callbacks are invoked outside it.
    /// </summary>
    private readonly object _valueLock = new object();

    /// <summary>
    /// Carries an unfinished line (text after the last carriage return) from one Received call to
    /// the next.
    /// </summary>
    private readonly StringBuilder _rxBuffer = new StringBuilder();

    /// <summary>
    /// Last value seen for each four-character command code, matched case-insensitively, so "abcd"
    /// and "ABCD" share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _values = new Dictionary<string, string>(
      StringComparer.OrdinalIgnoreCase
    );

    private SOLNOTECTimer _requeryTimer;

    private SOLNOTECTimer _guardTimer;

    /// <summary>
    /// Set by any accepted reply, not only a power reply; monitorDevicePower stops its guard timer
    /// once it is true.
    /// </summary>
    private bool _devicePoweredOn;

    private SOLNOTECTimer _repeatTimer;

    private int _repeatTicks;

    private bool _isDisposed;

    /// <summary>
    /// False until the first Link, which decides whether onAdd or onUpdate announces the receiver.
    /// </summary>
    private bool _built;

    private SOLNOTECPolling _polling;

    /// <summary>
    /// Consecutive polling timeouts, capped at 2 by onPollingTimedout and reset to 0 by every
    /// accepted reply.
    /// </summary>
    private int _missed;

    public CPLLCJBL()
    {
      this._queue = new PCQueue<string>("JBLSend", ThreadPriority.Normal, 100);
      // Each frame taken off the queue is handed to send, which forwards it to onSend.
      this._queue.onDequeued = this.send;

      this.setReceiver(new JBLReceiver(this));
    }

    public void Dispose()
    {
      // Stops further commands and timer creation before tearing down: command returns false and
      // onPowerOn creates no timer once _isDisposed is set.
      this.onConsole?.Invoke("Dispose()");

      this._isDisposed = true;

      this.stopRepeat();

      this._polling?.Dispose();

      lock (this._valueLock)
      {
        this._requeryTimer?.Dispose();
        this._requeryTimer = null;
        this._guardTimer?.Dispose();
        this._guardTimer = null;
      }

      this._queue?.Dispose();
    }

    /// <summary>
    /// Can be called again to rebuild with new source names; the first call raises onAdd and later
    /// calls raise onUpdate. Exceptions go to onException rather than to the caller.
    /// </summary>
    public void Link(IList<string> sourceNames = null)
    {
      this.onConsole?.Invoke("Link()");

      try
      {
        if (this._isDisposed) return;

        // Stops any volume repeat and drops pending frames, so nothing queued before the relink is
        // sent afterwards.
        this.stopRepeat();

        this._queue.Clear();

        this.receiver.onException = this.onException;
        this.receiver.build(sourceNames);

        if (!this._built)
        {
          this.onAdd?.Invoke(this.receiver);
        }
        else
        {
          this.onUpdate?.Invoke(this.receiver);
        }

        this._built = true;

        lock (this._valueLock)
        {
          // Clearing the flag makes the guard timer keep waking and querying until a reply proves
          // the device is answering again.
          this._devicePoweredOn = false;

          this._guardTimer?.Dispose();
          this._guardTimer = new SOLNOTECTimer(this.monitorDevicePower, 5000, repeat: true, immediateFirstCall: true);

          this._missed = 0;

          // Polling is created once and reused across relinks; only Start is repeated.
          if (this._polling == null)
          {
            this._polling = new SOLNOTECPolling();
            this._polling.backoffMaximum = 60;
            this._polling.onTimedout = this.onPollingTimedout;
          }
        }

        this._polling.Start(30);

        // Runs one wake-and-query cycle immediately in addition to the guard timer's own calls.
        this.monitorDevicePower();
      }
      catch (Exception e)
      {
        this.onException?.Invoke("Link()", e);
      }
    }

    /// <summary>
    /// Guard-timer callback: once any reply has set _devicePoweredOn, it disposes its own timer and
    /// returns; otherwise it sends a wake and a power query.
    /// </summary>
    private void monitorDevicePower()
    {
      this.onConsole?.Invoke(string.Format("MdPm({0})", this._devicePoweredOn));

      lock (this._valueLock)
      {
        if (this._devicePoweredOn)
        {
          this._guardTimer?.Dispose();
          this._guardTimer = null;
          return;
        }
      }

      this.command(Lexicon.CMD_WAKE, Lexicon.ON);
      this.command(Lexicon.CMD_POWER, Lexicon.Q);
    }

    /// <summary>
    /// Trace of _missed: first timeout 0 to 1, second 1 to 2, third sees 2 and marks the device
    /// unavailable, staying at 2. A single accepted reply resets it to 0.
    /// </summary>
    private void onPollingTimedout()
    {
      this.onConsole?.Invoke(string.Format("OPT({0})", this._missed));

      bool unavailable;
      lock (this._valueLock)
      {
        unavailable = this._missed >= 2;
        if (this._missed < 2) this._missed++;
      }

      if (unavailable) this.setAvailable(false);

      this.command(Lexicon.CMD_POWER, Lexicon.Q);
    }

    /// <summary>
    /// Raises onUpdate only when availability actually changes, so repeated timeouts or replies do
    /// not flood listeners.
    /// </summary>
    private void setAvailable(bool availability)
    {
      this.onConsole?.Invoke(string.Format("SA({0})", availability));

      if (this.receiver == null || this.receiver.isAvailable == availability) return;

      this.receiver.isAvailable = availability;
      this.onUpdate?.Invoke(this.receiver);
    }

    public void queryAll()
    {
      this.onConsole?.Invoke("queryAll()");

      foreach (string query in Lexicon.queries)
      {
        this.command(query, Lexicon.Q);
      }
    }

    /// <summary>
    /// A null command is looked up as an empty key; an unknown command returns an empty string
    /// rather than null.
    /// </summary>
    public string get(string command)
    {
      this.onConsole?.Invoke("get() " + command);

      lock (this._valueLock)
      {
        string value;
        return this._values.TryGetValue(command ?? string.Empty, out value) ? value : string.Empty;
      }
    }

    /// <summary>
    /// Returns a fresh case-insensitive copy taken under the lock, so callers can enumerate it
    /// while replies keep arriving.
    /// </summary>
    public Dictionary<string, string> values
    {
      get
      {
        lock (this._valueLock)
        {
          return new Dictionary<string, string>(this._values, StringComparer.OrdinalIgnoreCase);
        }
      }
    }

    /// <summary>
    /// Collects complete lines under the lock and processes them after releasing it, so process and
    /// its callbacks never run while the lock is held. Example: "AB\rCD" yields the line "AB" and
    /// leaves "CD" buffered; a later "E\r" completes "CDE".
    /// </summary>
    public void Received(string data)
    {
      if (string.IsNullOrEmpty(data)) return;

      List<string> lines = new List<string>();

      lock (this._valueLock)
      {
        this._rxBuffer.Append(data);

        string text = this._rxBuffer.ToString();
        int start = 0;

        for (int i = 0; i < text.Length; i++)
        {
          if (text[i] == '\r')
          {
            // Consecutive carriage returns give empty segments, which are skipped.
            if (i > start) lines.Add(text.Substring(start, i - start));
            start = i + 1;
          }
        }

        this._rxBuffer.Clear();
        // A trailing fragment is kept only if it is shorter than 1024 characters; a longer one
        // without a carriage return is discarded whole.
        if (start < text.Length && text.Length - start < 1024)
        {
          this._rxBuffer.Append(text, start, text.Length - start);
        }
      }

      foreach (string line in lines)
      {
        this.process(line);
      }
    }

    /// <summary>
    /// Reads only the text after the last '#'. An optional two-digit prefix is removed, the next
    /// four characters become the command and the rest the value. Example: "01ABCD 123" gives
    /// command "ABCD" and value "123". Lines with no '#' or fewer than four characters are ignored.
    /// </summary>
    private void process(string line)
    {
      this.onConsole?.Invoke("process() [" + line + "]");

      try
      {
        int markerIndex = line.LastIndexOf('#');
        if (markerIndex < 0) return;

        string reply = line.Substring(markerIndex + 1).Trim();

        if (reply.Length >= 2 && Char.IsDigit(reply[0]) && Char.IsDigit(reply[1])) reply = reply.Substring(2);
        if (reply.Length < 4) return;

        string command = reply.Substring(0, 4).ToUpperInvariant();
        string value = reply.Substring(4).Trim();

        // Error replies are dropped before the state update, so they neither count as contact nor
        // overwrite a stored value.
        if (value == Lexicon.ERROR)
        {
          this.onConsole?.Invoke("process() Ignoring error reply for " + command);
          return;
        }

        string prior;

        lock (this._valueLock)
        {
          // Any valid reply proves the device is reachable: it ends the guard loop and clears the
          // missed-poll count.
          this._devicePoweredOn = true;
          this._missed = 0;

          this._values.TryGetValue(command, out prior);
          this._values[command] = value;
        }

        this.setAvailable(true);

        this.onValue?.Invoke(command, value);

        // Fires only on a transition into ON; prior is null when no power value was ever stored,
        // which onPowerOn treats as first contact.
        if (command == Lexicon.CMD_POWER && value == Lexicon.ON && prior != Lexicon.ON)
        {
          this.onPowerOn(prior == null);
        }

        // onUpdate is raised only if the receiver accepted the value and it differs from the
        // previously stored one.
        if (this.receiver != null && this.receiver.apply(command, value) && value != prior)
        {
          this.onUpdate?.Invoke(this.receiver);
        }
      }
      catch (Exception e)
      {
        this.onException?.Invoke("process(): " + line + "]", e);
      }
    }

    /// <summary>
    /// On first contact the device was already on, so everything is queried at once; on a later
    /// off-to-on transition a one-shot timer runs requerySource instead. Any earlier requery timer
    /// is replaced rather than stacked.
    /// </summary>
    private void onPowerOn(bool firstContact)
    {
      this.onConsole?.Invoke(string.Format("OPO({0})", firstContact));

      if (firstContact)
      {
        // The device was already on before the bridge first contacted it.
        this.queryAll();
        return;
      }

      lock (this._valueLock)
      {
        this._requeryTimer?.Dispose();
        this._requeryTimer = this._isDisposed ? null : new SOLNOTECTimer(this.requerySource, 4500, repeat: false, immediateFirstCall: true);
      }
    }

    /// <summary>
    /// Sends a wake before re-querying everything, matching the sequence the guard timer uses.
    /// </summary>
    private void requerySource()
    {
      this.onConsole?.Invoke("RqS()");

      this.command(Lexicon.CMD_WAKE, Lexicon.ON);
      this.queryAll();
    }

    /**** Commands ****/
    public bool command(string name, string parameter)
    {
      this.onConsole?.Invoke(string.Format("command({0},{1}) - {2}", name, parameter, this.enabled));

      if (!this.enabled || string.IsNullOrEmpty(name) || this._isDisposed) return false;

      return this._queue.TryEnqueue(Lexicon.frame(CPLLCJBL.cDevice, this.id, name, parameter));
    }

    /// <summary>
    /// Called for each dequeued frame. After handing it to onSend it sleeps 200 ms before
    /// returning, and that pause is held even when no onSend is set.
    /// </summary>
    private void send(string command)
    {
      this.onConsole?.Invoke("send() [" + command.TrimEnd('\r') + "]");

      try
      {
        Action<string> onSend = this.onSend;
        if (onSend == null)
        {
          this.onConsole?.Invoke("send() No onSend delegate");
        }
        else
        {
          onSend(command);
        }

        Thread.Sleep(200);
      }
      catch (Exception e)
      {
        this.onException?.Invoke("send()", e);
      }
    }

    /** Volume Up/Down **/
    public void hold(string name, bool up, SOLNOTECCommandFunction function)
    {
      this.onConsole?.Invoke(string.Format("hold({0},{1},{2})", name, (up ? Lexicon.UP : Lexicon.DOWN), function));

      this.stopRepeat();

      if (function == SOLNOTECCommandFunction.Low) return;

      this.command(name, up ? Lexicon.UP : Lexicon.DOWN);

      if (function != SOLNOTECCommandFunction.High) return;

      lock (this._valueLock)
      {
        this._repeatTicks = 0;
        this._repeatTimer = new SOLNOTECTimer(() =>
        {
          this.repeat(name, up);
        }, 250, repeat: true, immediateFirstCall: true);
      }
    }

    /// <summary>
    /// Ignores ticks arriving after stopRepeat has nulled the timer. After 40 repeated steps the
    /// timer disposes itself, so a held key cannot step forever.
    /// </summary>
    private void repeat(string name, bool up)
    {
      this.onConsole?.Invoke(string.Format("Rpt({0},{1})", name, this._repeatTicks));

      lock (this._valueLock)
      {
        if (this._repeatTimer == null) return;
        if (++this._repeatTicks > 40)
        {
          this._repeatTimer.Dispose();
          this._repeatTimer = null;
          return;
        }
      }

      this.command(name, up ? Lexicon.UP : Lexicon.DOWN);
    }

    /// <summary>
    /// Also called by Dispose and Link, so a repeat never survives a teardown or relink.
    /// </summary>
    public void stopRepeat()
    {
      this.onConsole?.Invoke("sRp()");

      lock (this._valueLock)
      {
        this._repeatTimer?.Dispose();
        this._repeatTimer = null;
      }
    }
  }
}
