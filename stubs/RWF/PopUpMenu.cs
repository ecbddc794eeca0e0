// Stand-in for RoundsWithFriends' pop-up menu, which it opens with the match's choices (the victory
// menu offers REMATCH). The menu shows the choices and hands the one picked to the callback.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RWF.UI
{
    public class PopUpMenu
    {
        public static readonly PopUpMenu instance = new PopUpMenu();

        Action<string>? callback;

        // The choices on screen, or null while the menu is closed.
        public List<string>? Shown { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(List<string> choices, Action<string> callback)
        {
            Shown = choices;
            this.callback = callback;
        }

        public void Choose(string choice)
        {
            Action<string>? picked = callback;
            Shown = null;
            callback = null;
            picked?.Invoke(choice);
        }
    }
}
