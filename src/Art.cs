/*
 * Supplies the windows' sprites by name from one cache. Each property calls Get, which makes a 4×4
 * texture and a centre-pivot sprite the first time a name is asked for and returns the stored
 * sprite afterwards.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools
{
    /// <summary>
    /// The windows' sprites. The art is not in this build, so each one is a blank placeholder
    /// of its name, made once.
    /// </summary>
    internal static class Art
    {
        private static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();

        private static Sprite Get(string name)
        {
            Sprite s;
            // A cached sprite that Unity has since destroyed compares equal to null, so it is made
            // again and replaces the old entry.
            if (Made.TryGetValue(name, out s) && s != null) return s;
            // The texture is a new 4×4 Texture2D. Its name and the sprite's name are both the
            // requested key.
            Texture2D tex = new Texture2D(4, 4) { name = name };
            s = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            s.name = name;
            return Made[name] = s;
        }

        internal static Sprite Bg { get { return Get("Bg"); } }
        internal static Sprite BgSmall { get { return Get("BgSmall"); } }
        internal static Sprite ArrowLeft { get { return Get("ArrowLeft"); } }
        internal static Sprite ArrowUp { get { return Get("ArrowUp"); } }
        internal static Sprite ArrowDown { get { return Get("ArrowDown"); } }
        internal static Sprite ArrowRight { get { return Get("ArrowRight"); } }
        internal static Sprite LockOn { get { return Get("LockOn"); } }
        internal static Sprite LockOff { get { return Get("LockOff"); } }
        internal static Sprite FrameOn { get { return Get("FrameOn"); } }
        internal static Sprite FrameOff { get { return Get("FrameOff"); } }
        internal static Sprite Play { get { return Get("Play"); } }
        internal static Sprite Pause { get { return Get("Pause"); } }
        internal static Sprite Dropdown { get { return Get("Dropdown"); } }
    }
}
