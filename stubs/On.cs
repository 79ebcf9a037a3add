// Stand-in for the hooks that the mod loader generates (On.Celeste): an event a hooked game method.
// += adds a hook and -= removes it. The game method runs its original body through the hooks added,
// the last added first, each handed the next as orig, and runs the body alone when none is added.
using System;
using System.Collections;
using Microsoft.Xna.Framework;

namespace On.Celeste
{
    internal static class Hooks
    {
        internal static T Chain<T>(Delegate? hooks, T body, Func<Delegate, T, T> wrap) where T : Delegate
        {
            foreach (var hook in hooks?.GetInvocationList() ?? [])
                body = wrap(hook, body);
            return body;
        }
    }

    public static class Level
    {
        public delegate void orig_Begin(global::Celeste.Level self);
        public delegate void hook_Begin(orig_Begin orig, global::Celeste.Level self);
        public static event hook_Begin? Begin;

        internal static void Run(global::Celeste.Level self, orig_Begin body) =>
            Hooks.Chain(Begin, body, (hook, orig) => s => ((hook_Begin)hook)(orig, s))(self);
    }

    public static class Strawberry
    {
        public delegate void orig_OnCollect(global::Celeste.Strawberry self);
        public delegate void hook_OnCollect(orig_OnCollect orig, global::Celeste.Strawberry self);
        public static event hook_OnCollect? OnCollect;

        internal static void Run(global::Celeste.Strawberry self, orig_OnCollect body) =>
            Hooks.Chain(OnCollect, body, (hook, orig) => s => ((hook_OnCollect)hook)(orig, s))(self);
    }

    public static class Player
    {
        public delegate global::Celeste.PlayerDeadBody? orig_Die(global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate global::Celeste.PlayerDeadBody? hook_Die(orig_Die orig, global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public static event hook_Die? Die;

        internal static global::Celeste.PlayerDeadBody? Run(global::Celeste.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats, orig_Die body) =>
            Hooks.Chain(Die, body, (hook, orig) => (s, d, i, r) => ((hook_Die)hook)(orig, s, d, i, r))(self, direction, evenIfInvincible, registerDeathInStats);
    }

    public static class HeartGem
    {
        public delegate void orig_Collect(global::Celeste.HeartGem self, global::Celeste.Player player);
        public delegate void hook_Collect(orig_Collect orig, global::Celeste.HeartGem self, global::Celeste.Player player);
        public static event hook_Collect? Collect;

        internal static void Run(global::Celeste.HeartGem self, global::Celeste.Player player, orig_Collect body) =>
            Hooks.Chain(Collect, body, (hook, orig) => (s, p) => ((hook_Collect)hook)(orig, s, p))(self, player);
    }

    public static class OuiChapterSelect
    {
        public delegate IEnumerator orig_Enter(global::Celeste.OuiChapterSelect self, global::Celeste.Oui from);
        public delegate IEnumerator hook_Enter(orig_Enter orig, global::Celeste.OuiChapterSelect self, global::Celeste.Oui from);
        public static event hook_Enter? Enter;

        internal static IEnumerator Run(global::Celeste.OuiChapterSelect self, global::Celeste.Oui from, orig_Enter body) =>
            Hooks.Chain(Enter, body, (hook, orig) => (s, f) => ((hook_Enter)hook)(orig, s, f))(self, from);
    }

    public static class SaveData
    {
        public delegate void orig_BeforeSave(global::Celeste.SaveData self);
        public delegate void hook_BeforeSave(orig_BeforeSave orig, global::Celeste.SaveData self);
        public static event hook_BeforeSave? BeforeSave;

        internal static void Run(global::Celeste.SaveData self, orig_BeforeSave body) =>
            Hooks.Chain(BeforeSave, body, (hook, orig) => s => ((hook_BeforeSave)hook)(orig, s))(self);
    }
}
