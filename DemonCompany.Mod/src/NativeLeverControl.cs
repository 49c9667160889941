/*
 * Keeps the native start lever disabled while competitive mode is on, and puts the trigger's own
 * state back when the mode is off. NativeLeverControl rechecks the mode every LateUpdate. The
 * first locked frame snapshots the trigger's interactability and both hover tips, later frames
 * keep overwriting them with the F6 hint, and Restore writes the snapshot back and clears the
 * lock. NativeLeverProbe calls the real lever methods against that lock and checks that no launch,
 * departure or animation state moved. It then turns the enabled option off and on to confirm the
 * tips come back.
 */
using System;
using DemonCompany.Shared.Contracts;
using UnityEngine;

namespace DemonCompany.Mod;

internal sealed class NativeLeverControl : MonoBehaviour
{
    /// <summary>
    /// Shown in place of both hover tips; the probe compares against this exact string to tell
    /// whether the lock is active.
    /// </summary>
    internal const string Hint = "DemonCompany : utiliser F6";

    private InteractTrigger? _trigger;
    /// <summary>
    /// True while the three fields below hold the trigger's pre-lock values; it gates both taking
    /// and restoring the snapshot, so the snapshot is taken once per lock and is never overwritten
    /// with the hint.
    /// </summary>
    private bool _locked;
    private bool _interactable;
    private string _hoverTip = "";
    private string _disabledHoverTip = "";

    internal void Initialize(InteractTrigger trigger)
    {
        _trigger = trigger;
        Refresh();
    }

    /// <summary>
    /// Reapplies the lock each frame, so the trigger follows the mode setting as soon as it
    /// changes.
    /// </summary>
    private void LateUpdate() => Refresh();

    internal void Refresh()
    {
        if (_trigger == null) return;
        // A missing runtime instance counts as mode off.
        if (GameRuntime.Instance?.ModeEnabled != true)
        {
            Restore();
            return;
        }

        if (!_locked)
        {
            _interactable = _trigger.interactable;
            _hoverTip = _trigger.hoverTip;
            _disabledHoverTip = _trigger.disabledHoverTip;
            _locked = true;
        }

        _trigger.interactable = false;
        _trigger.hoverTip = Hint;
        _trigger.disabledHoverTip = Hint;
    }

    private void Restore()
    {
        if (!_locked || _trigger == null) return;
        _trigger.interactable = _interactable;
        _trigger.hoverTip = _hoverTip;
        _trigger.disabledHoverTip = _disabledHoverTip;
        _locked = false;
    }

    /// <summary>
    /// Gives the trigger back its saved state if the component is removed while locked.
    /// </summary>
    private void OnDestroy() => Restore();
}

internal static class NativeLeverProbe
{
    internal static void Run(GameRuntime runtime)
    {
        var lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>()
            ?? throw new InvalidOperationException("Native lever is missing.");
        var control = lever.GetComponent<NativeLeverControl>()
            ?? throw new InvalidOperationException("Lever control is missing.");
        var trigger = lever.triggerScript;
        // Applies the lock before the snapshot, so the checks below start from the disabled lever.
        control.Refresh();
        bool pulled = lever.leverHasBeenPulled;
        bool warned = lever.hasDisplayedTimeWarning;
        bool leaving = StartOfRound.Instance.shipIsLeaving;
        bool whir = StartOfRound.Instance.startGameWhir.isPlaying;
        lever.BeginHoldingInteractOnLever();
        lever.LeverAnimation();
        lever.PullLever();
        lever.StartGame();
        lever.EndGame();
        // Each direct call above must leave the trigger locked and must leave the lever, the ship
        // phase and the whir sound exactly as captured.
        if (trigger.interactable || trigger.disabledHoverTip != NativeLeverControl.Hint ||
            lever.leverHasBeenPulled != pulled || lever.leverAnimatorObject.GetBool("pullLever") != pulled ||
            lever.hasDisplayedTimeWarning != warned || StartOfRound.Instance.shipIsLeaving != leaving ||
            StartOfRound.Instance.startGameWhir.isPlaying != whir || !StartOfRound.Instance.inShipPhase)
            throw new InvalidOperationException("Disabled lever changed native launch/departure or animation state.");
        // Check the runtime hook directly, then restore the enabled state
        // without saving the temporary change to the player's config.
        bool configWasSaving = runtime.Options.Enabled.ConfigFile.SaveOnConfigSet;
        runtime.Options.Enabled.ConfigFile.SaveOnConfigSet = false;
        try
        {
            runtime.Options.Enabled.Value = false;
            control.Refresh();
            if (trigger.hoverTip == NativeLeverControl.Hint || trigger.disabledHoverTip == NativeLeverControl.Hint)
                throw new InvalidOperationException("Native lever hints were not restored outside competitive mode.");
        }
        finally
        {
            // Runs even when the check throws, so the probe never leaves the mode off; the save
            // flag is put back only after this write, so re-enabling is not saved either, and the
            // last Refresh relocks the lever.
            runtime.Options.Enabled.Value = true;
            runtime.Options.Enabled.ConfigFile.SaveOnConfigSet = configWasSaving;
            control.Refresh();
        }
        runtime.Log.LogInfo("UNITY_NATIVE_LEVER_OK disabled=true hint=F6 animationBlocked=true departureBlocked=true normalModeRestored=true");
    }
}
