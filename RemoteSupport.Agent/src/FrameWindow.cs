/*
 * Caps unacknowledged frames at two when enabled, numbering and timestamping each send; an
 * acknowledgement releases every pending frame up to its sequence and times only that frame.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RemoteSupport.Agent;

internal sealed class FrameWindow
{
    private readonly Queue<(long Sequence,long Sent)> _pending=new();
    private long _sent,_acknowledged;
    public FrameWindow(bool enabled){Enabled=enabled;}
    public bool Enabled{get;}
    public bool CanCapture=>!Enabled||_pending.Count<2;
    public bool TimedOut(long now)=>Enabled&&_pending.Count>0&&now-_pending.Peek().Sent>10000L;
    public void Sent(long now)
    {
        if(!Enabled)return;
        if(!CanCapture)throw new InvalidOperationException("Frame window is full.");
        _pending.Enqueue((++_sent,now));
    }
    public double LastRoundTripMs{get;private set;}
    public void Acknowledge(long sequence,long? now=null)
    {
        // Acknowledgements must rise strictly and never exceed the last sent sequence; a disabled
        // window rejects every one.
        if(!Enabled||sequence<=_acknowledged||sequence>_sent)throw new InvalidDataException("Invalid frame acknowledgement.");
        _acknowledged=sequence;
        while(_pending.Count>0&&_pending.Peek().Sequence<=sequence)
        {
            var item=_pending.Dequeue();
            // Earlier frames covered by this acknowledgement are dropped untimed; a negative gap
            // records zero.
            if(item.Sequence==sequence&&now is long n)LastRoundTripMs=Math.Max(0,n-item.Sent);
        }
    }
}
