using System;
using HarmonyLib;
using SimpleBlackBox.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SimpleBlackBox.Features;

/// <summary>
/// HP display cloned from the vanilla weight counter (same font, placed just above it). Shown
/// while the local player is alive, with its color shading from the counter's base color through
/// yellow to red as health drops. Only active while ModConfig.ShowHealth is on.
/// </summary>
[HarmonyPatch(typeof(HUDManager), "Update")]
internal static class HpHud
{
    private static TextMeshProUGUI _text;
    private static Color _baseColor;
    private static int _lastHp = int.MinValue;
    private static bool _shown;

    [HarmonyPostfix]
    private static void Postfix(HUDManager __instance)
    {
        try
        {
            // The copy is hidden rather than destroyed, so turning the setting back on reuses it.
            if (!ModConfig.ShowHealth.Value || !TestingGate.Unlocked || TournamentGate.Active)
            {
                if (_text != null && _shown)
                {
                    _text.gameObject.SetActive(false);
                    _shown = false;
                }
                return;
            }

            var player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null) return;

            if (_text == null)
            {
                var vanilla = __instance.weightCounter;
                if (vanilla == null) return; // HUD not wired yet; try again next frame
                var go = UnityEngine.Object.Instantiate(vanilla.gameObject, vanilla.transform.parent);
                go.name = "SimpleBB_HpCounter";
                // Animators on the clone are removed so the weight counter's animations cannot
                // drive the copy's text or layout.
                foreach (var anim in go.GetComponentsInChildren<Animator>()) UnityEngine.Object.Destroy(anim);
                _text = go.GetComponent<TextMeshProUGUI>();
                _text.transform.localPosition = vanilla.transform.localPosition + new Vector3(10f, 26f, 0f);
                _baseColor = vanilla.color;
                // Makes sure the first pass sets the text and color even if hp equals the sentinel
                // left from a destroyed earlier copy.
                _lastHp = int.MinValue; // force a color/text refresh on first show
            }

            var show = !player.isPlayerDead;
            if (show != _shown)
            {
                _text.gameObject.SetActive(show);
                _shown = show;
            }
            if (!show) return;

            var hp = player.health;
            // Text and color are rebuilt only when health changes, not every HUD frame.
            if (hp == _lastHp) return;
            _lastHp = hp;
            _text.text = $"{hp} hp";
            // Above 50 hp the color moves from yellow toward the base color, below 50 from red
            // toward yellow. Example: 75 hp is halfway between yellow and base; 25 hp is halfway
            // between red and yellow.
            _text.color = hp > 50
                ? Color.Lerp(MidColor, _baseColor, (hp - 50) / 50f)
                : Color.Lerp(LowColor, MidColor, hp / 50f);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"[{nameof(HpHud)}] {ex}");
        }
    }

    private static readonly Color MidColor = new(1.00f, 0.82f, 0.29f); // #ffd149
    private static readonly Color LowColor = new(1.00f, 0.25f, 0.25f);
}
