/*
 * Listens for 15 seconds to the performed event of every action in the player's input asset,
 * logging each action's map and name and the control path that fired it, then unhooks. Run starts
 * Routine only when _active is false, so runs never overlap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using SimpleBlackBox.Core;

namespace SimpleBlackBox.Features
{
    /// <summary>
    /// One-shot hunt for an unknown key binding. Hooks every action in the player's input asset and
    /// logs the name of whichever one is performed during a 15-second window. Throwaway tooling.
    /// </summary>
    internal static class KeySpy
    {
        private const float SpySeconds = 15f;
        private static bool _active;

        internal static void Run()
        {
            if (_active) { ChatUtil.Send("Key spy already running — press the key!"); return; }
            _active = true;
            CoroutineRunner.Instance.StartCoroutine(Routine());
        }

        private static IEnumerator Routine()
        {
            var hooked = new List<InputAction>();
            // One shared delegate instance is needed so that -= removes exactly what += added; its
            // own catch keeps logging errors out of input dispatch.
            Action<InputAction.CallbackContext> cb = ctx =>
            {
                try { Plugin.Logger.LogWarning($"[KeySpy] '{ctx.action.actionMap?.name}/{ctx.action.name}' performed via {ctx.control?.path}"); }
                catch { }
            };
            try
            {
                var asset = IngamePlayerSettings.Instance?.playerInput?.actions;
                // _active is reset on every early exit so Run can be tried again later.
                if (asset == null) { ChatUtil.Send("No input actions found (no player yet?)."); _active = false; yield break; }
                foreach (var a in asset) { a.performed += cb; hooked.Add(a); }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[KeySpy] {ex}"); _active = false; yield break; }

            ChatUtil.Send($"Key spy ON for {SpySeconds:0}s — press the mystery key now. Results: BepInEx log, [KeySpy] lines.");
            // The wait sits outside the try because C# forbids yield return inside a try that has
            // a catch; WaitForSeconds uses scaled time, so a changed timescale changes the window.
            yield return new WaitForSeconds(SpySeconds);
            foreach (var a in hooked) a.performed -= cb;
            _active = false;
            ChatUtil.Send("Key spy off — check the log.");
        }
    }
}
