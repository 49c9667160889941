/*
 * Moves offering value into the ship terminal's shared credits, once per confirmed amount, and
 * persists how much has been credited under a key derived from the match and team. Apply credits
 * the difference since the last recorded total. When a match starts, it also opens the starting
 * budget and writes the save. TrySave lets a game save store the balance and the credited total
 * together.
 */
using System;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;

namespace DemonCompany.Mod;

/// <summary>
/// Adds only newly confirmed offerings to the native Ship terminal credits.
/// Demon credits are not changed.
/// </summary>
internal sealed class OfferingCredits
{
    private const int StartingTerminalCredits = 100;
    private const int MaximumTerminalCredits = 10_000_000;

    private readonly string _saveFile;
    private readonly string _saveKey;
    private readonly bool _startsMatch;
    private long _credited;

    public OfferingCredits(TeamView view, string saveFile, bool practice = false)
    {
        _saveFile = saveFile;
        _saveKey = "DemonCompany_OfferingCredits_" + ManifestHash.Of(view.MatchId + ":" + view.Team);
        _startsMatch = practice || view.Phase == MatchPhase.Lobby;
        // -1 means nothing has been credited yet for this match and team, which is what makes the
        // next Apply a first-match reset.
        _credited = ES3.Load(_saveKey, saveFile, -1L);
    }

    public void Apply(Terminal terminal, long confirmedTotal)
    {
        bool firstMatch = _credited < 0 && _startsMatch;
        long pending = confirmedTotal - Math.Max(0, _credited);
        if (!firstMatch && pending <= 0) return;
        // Credits wait while the terminal object is in use but terminalInUse is false; _credited
        // stays unchanged, so the same amount is still pending on the next call.
        if (terminal.placeableObject.inUse && !terminal.terminalInUse) return;

        int current = firstMatch ? StartingTerminalCredits : terminal.groupCredits;
        long offered = current + pending;
        // Never below the current balance, and capped at 10,000,000 unless already above it:
        // 9,999,950 plus 125 pending gives 10,000,000, while 50 plus 125 gives 175.
        int balance = (int)Math.Min(Math.Max(current, MaximumTerminalCredits), offered);
        if (firstMatch) SaveBalance("GroupCredits", balance, confirmedTotal, resetReimbursement: true);
        terminal.groupCredits = balance;
        terminal.SyncGroupCreditsClientRpc(balance, -1);
        _credited = confirmedTotal;
    }

    public bool TrySave(string groupCreditsKey, int balance, string saveFile)
    {
        if (_credited < 0 || saveFile != _saveFile) return false;
        SaveBalance(groupCreditsKey, balance, _credited);
        return true;
    }

    private void SaveBalance(
        string groupCreditsKey,
        int balance,
        long credited,
        bool resetReimbursement = false)
    {
        var save = new ES3File(_saveFile);
        save.Save(groupCreditsKey, balance);
        save.Save(_saveKey, credited);
        if (!save.KeyExists("FileGameVers"))
            save.Save("FileGameVers", GameNetworkManager.Instance.gameVersionNum);
        if (resetReimbursement) save.Save("Reimburse", 0);
        save.Sync();
    }
}
