/*
 * Play starts playback of a path and Stop halts it; disposable.
 */
using System;

namespace GarbeNex.Core.Platform
{
    public interface IBgmPlayer : IDisposable
    {
        void Play(string path);
        void Stop();
    }
}
