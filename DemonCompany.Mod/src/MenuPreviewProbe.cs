/*
 * Draws the menu from made-up team data, steps through a fixed list of pages and saves a
 * screenshot of each to a fresh folder. Start drives the Walk coroutine, and Walk changes the
 * shared menu state and page before each capture. OnGUI draws from that same state once a view is
 * set. When the walk ends or throws, Start logs one line and removes the component, and OnDestroy
 * then disposes the menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using UnityEngine;

namespace DemonCompany.Mod;

/// <summary>
/// Added by --dvd-ui-preview. Draws DemonMenu with demonstration data, walks every page and writes
/// one capture per page to a new folder under DemonCompany/ui-previews.
/// </summary>
internal sealed class MenuPreviewProbe : MonoBehaviour
{
    private readonly DemonMenu _menu = new();
    /// <summary>
    /// IsDead reports only player id 3 as dead, which is Crewmate 3 in the demonstration view.
    /// </summary>
    private readonly MenuState _state = new() { Preview = true, Connected = true, IsDemon = true, IsDead = id => id == 3 };

    /// <summary>Steps the walk by hand (C# cannot yield inside a try that has a catch): a step that throws ends it in one
    /// failure line. After its last line the probe stops drawing and removes itself.</summary>
    private IEnumerator Start()
    {
        var walk = Walk();
        string? failure = null;
        while (true)
        {
            try { if (!walk.MoveNext()) break; }
            catch (Exception ex) { failure = ex.ToString(); break; }
            // The yield sits outside the try, so Unity still performs each wait that Walk returns.
            yield return walk.Current;
        }
        if (failure == null) GameRuntime.Instance?.Log.LogInfo("UNITY_UI_PREVIEW_OK pages=" + Pages.Length + " frames=" + _menu.DrawnFrames + " folder=" + _folder);
        else GameRuntime.Instance?.Log.LogError("UNITY_UI_PREVIEW_FAILED " + failure);
        Destroy(this);
    }

    /// <summary>
    /// A new GUID per probe gives every run its own folder, so earlier captures are never
    /// overwritten.
    /// </summary>
    private readonly string _folder = Path.Combine(Paths.ConfigPath, "DemonCompany", "ui-previews", "preview-" + Guid.NewGuid().ToString("N"));

    // Each page is named, set up and drawn for a few frames before its capture; a page that draws no frame fails.
    private static readonly (string Name, MatchPhase Phase, int Page, int Category, bool Practice)[] Pages =
    {
        ("arsenal-summons", MatchPhase.Playing, 0, 0, false), ("arsenal-support", MatchPhase.Playing, 0, 1, false),
        ("arsenal-catalogue", MatchPhase.Playing, 0, 2, false), ("crew", MatchPhase.Playing, 1, 0, false),
        ("journal", MatchPhase.Playing, 2, 0, false), ("moons", MatchPhase.Selection, 0, 0, false),
        ("results", MatchPhase.Finished, 0, 0, false), ("practice", MatchPhase.Playing, 0, 0, true),
    };

    private IEnumerator Walk()
    {
        Directory.CreateDirectory(_folder);
        foreach (var page in Pages)
        {
            _state.View = DemonstrationView(page.Phase);
            _state.Practice = page.Practice;
            _menu.PreviewPage(page.Page, page.Category);
            // The frame count is taken before waiting. If OnGUI never drew during the waits, the
            // count stays equal and the page fails.
            var frames = _menu.DrawnFrames;
            yield return new WaitForSecondsRealtime(.3f);
            // Waiting for the end of the frame lets that frame's GUI drawing finish before the
            // counter is checked and the capture is taken.
            yield return new WaitForEndOfFrame();
            if (_menu.DrawnFrames == frames) throw new InvalidOperationException("Page " + page.Name + " drew no frame.");
            ScreenCapture.CaptureScreenshot(Path.Combine(_folder, page.Name + ".png"));
        }
        // One extra frame after the last capture request passes before Start logs the result and
        // destroys the probe.
        yield return null;
    }

    /// <summary>
    /// Nothing is drawn until Walk sets the first view.
    /// </summary>
    private void OnGUI() { if (_state.View != null) _menu.Draw(_state); }

    private void OnDestroy() => _menu.Dispose();

    private static TeamView DemonstrationView(MatchPhase phase)
    {
        // One timestamp anchors the purchase times: p1 was nine minutes ago and p2 two minutes
        // ago.
        var now = DateTimeOffset.UtcNow;
        var view = new TeamView
        {
            MatchId = "preview", Team = "A", Phase = phase, Round = 2, Moon = phase == MatchPhase.Selection ? -1 : 7, Demon = 0,
            Players = new() { new() { Id = 0, Name = "Demon" }, new() { Id = 1, Name = "Crewmate 1" }, new() { Id = 2, Name = "Crewmate 2" }, new() { Id = 3, Name = "Crewmate 3" } },
            Credits = 460, OfferingTotal = 1240, VisibleScore = 1140, CanLaunch = true,
            SelectionTeam = "A", SelectionAction = "pick", AvailableMoons = new() { 0, 2, 4, 9 },
            Shop = new MatchOptions().Products,
            Purchases = new()
            {
                new() { Id = "p1", ProductId = "crawler", Price = 120, Round = 1, At = now.AddMinutes(-9) },
                new() { Id = "p2", ProductId = "stamina", Price = 80, Round = 2, Target = 1, At = now.AddMinutes(-2) },
            },
            Upgrades = new() { new() { Kind = ProductKind.PermanentStamina, PurchaseId = "p2", Target = 1, Magnitude = 1.2f, Round = 2 } },
        };
        // Only the finished phase carries results. The other pages get no results list.
        if (phase == MatchPhase.Finished)
            view.Results = new List<TeamResult>
            {
                new() { Team = "A", Score = 2310, Rounds = new() { new() { Offerings = 900, Kills = 2 }, new() { Offerings = 1240, Deaths = 1 } } },
                new() { Team = "B", Score = 1875, Rounds = new() { new() { Offerings = 1100, Deaths = 2 }, new() { Offerings = 875, Kills = 1 } } },
            };
        return view;
    }
}
