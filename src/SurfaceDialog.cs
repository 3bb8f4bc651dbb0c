/*
 * Holds back the build press for a recognised earthwork, shows a wheel of every Surface, and
 * replays the press once one is confirmed. BeforeSelectForBuild records the pressed page and
 * blocks the game's handler. Tick then opens the wheel on a later frame and watches it for a
 * confirm, and after the close callback it replays SelectForBuild one frame later with _bypass
 * set, so the prefix lets that call through. AfterCreateStructure binds the most recent pick to
 * the structure the game builds. Each press moves through one stage at a time: pressed, then
 * dialog, then continue.
 */
namespace AskaTidyTerrain;

using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.UI;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The button in the build column for every earthwork that carries a Surface is the placement
/// itself, so the dialog cannot ask before it. A press only opens the wheel and lets nothing through;
/// once a Surface is confirmed the press goes through as the build on the next frame. Every other
/// button keeps the game's own machinery.
/// </summary>
internal static class SurfaceDialog
{
    /// <summary>Lost-dialog timeout only.</summary>
    private const float CloseGraceSeconds = 5f;

    // The last Surface picked; every placement uses it until another is picked.
    private static Surface? _lastPick;
    /// <summary>
    /// Before any pick this is the zero value of Surface, and placements still receive it.
    /// </summary>
    internal static Surface NextSurface => _lastPick.GetValueOrDefault();

    /// <summary>Drops whatever press, wheel or hidden menu the previous world left behind.</summary>
    internal static void ResetForWorld()
    {
        // Puts the build menu's alpha back before dropping the references; _lastPick is kept, so
        // the next world starts from the same Surface.
        RestoreBuildMenu();
        _pressedPage = null;
        _dialogPage = null;
        _wheel = null;
        _continuePage = null;
        _bypass = false;
        _click = null;
        _submit = null;
    }

    internal static void Pick(Surface surface) { _lastPick = surface; Log($"picked surface={surface}"); }

    // Prefix on the build page's press: an earthwork with a Surface only records the press here and
    // opens the wheel on a later frame.
    public static bool BeforeSelectForBuild(BuildPreviewTabPage __instance)
    {
        try
        {
            // Returning true lets the game's own handler run: during a replayed press, while the
            // mod is disabled, or for a template that KindOfTemplate does not recognise.
            if (_bypass || !Plugin.ConfigEnabled.Value || KindShown(__instance) == null) return true;
            // The wheel is one at a time.
            if (_pressedPage == null && _dialogPage == null && _continuePage == null)
            {
                _pressedPage = __instance;
                _pressFrame = Time.frameCount;
            }
            // The game's press is blocked either way; a press that arrives while another is
            // pending, open or awaiting replay is dropped rather than queued.
            return false;
        }
        catch (Exception e) { LogError("select threw=" + e.GetType().Name + " msg=" + e.Message); return true; }
    }

    /// <summary>
    /// Postfix on CreateStructure: binds the chosen Surface to the earthwork the game's own
    /// placement builds.
    /// </summary>
    public static void AfterCreateStructure(StructureTemplate s, StructureTemplate.Options options, Structure __result)
    {
        try
        {
            EarthworkKind? kind = SurfaceChoices.KindOfTemplate(s);
            // Only a creation with the DoBuild option set counts as a placement; other calls go
            // through without a binding.
            if (__result == null || (options & StructureTemplate.Options.DoBuild) == 0 || !Plugin.ConfigEnabled.Value || kind == null)
                return;
            // NextSurface is read at creation rather than at confirm, so every later placement of
            // a recognised kind also takes the last pick.
            SurfaceChoices.SetChoice(__result, kind.Value, NextSurface);
            Log($"placed kind={kind.Value} earthwork={__result.GetInstanceID()} surface={NextSurface} picked={_lastPick != null}");
        }
        catch (Exception e) { LogError("placement threw=" + e.GetType().Name + " msg=" + e.Message); }
    }

    /// <summary>Runs every frame the game is in build mode: catches the press that opens the dialog.</summary>
    internal static void Tick()
    {
        // The press the patch let through comes back one frame later, before anything consumes it.
        if (_continuePage != null) Continue();
        // Open waits until at least one frame after the press, so the wheel never opens in the
        // same frame as the click that caused it.
        if (_pressedPage != null && Time.frameCount > _pressFrame) Open();
        if (_dialogPage != null) Watch();
    }

    /// <summary>
    /// The wheel's option index maps back through this array, which is why Open adds the options in
    /// this same order.
    /// </summary>
    private static readonly Surface[] Options = (Surface[])System.Enum.GetValues(typeof(Surface));

    private static void Open()
    {
        BuildPreviewTabPage page = _pressedPage;
        _pressedPage = null;
        // The page is read again because its item may have changed since the press.
        StructureTemplate template = page != null ? TemplateOf(page) : null;
        EarthworkKind? kind = SurfaceChoices.KindOfTemplate(template);
        if (!Plugin.ConfigEnabled.Value || kind == null)
        {
            Log("open skipped: the build page no longer shows an earthwork with a Surface");
            return;
        }
        Il2CppSystem.Collections.Generic.List<SelectWheelOption> options = new Il2CppSystem.Collections.Generic.List<SelectWheelOption>();
        Il2CppSystem.Collections.IList iOptions = options.Cast<Il2CppSystem.Collections.IList>();
        foreach (Surface surface in Options)
        {
            Sprite picture = GroundPictures.Of(surface);
            // A Surface with no ground picture shows the earthwork's own icon instead.
            iOptions.Add(new SelectWheelOption(surface.ToString(), picture != null ? picture : template.icon, Color.white));
        }
        // The IL2CPP delegate is created once and reused by every later wheel.
        _onBeforeClose ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action<SelectWheel>>(OnBeforeCloseHandler);
        SelectWheel.SelectWheelMenuParams menu = new SelectWheel.SelectWheelMenuParams
        {
            options = options,
            closeOnClick = true,
            cancelInCenter = true,
            useUIContext = true,
            onBeforeCloseCallback = _onBeforeClose,
        };
        // Reset for each wheel, so only a click or submit seen while this wheel is open counts as
        // a confirm.
        _confirmSeen = false;
        // On failure the press is simply lost: nothing was queued for Continue, so the player has
        // to press again.
        if (!SelectWheel.CreateWheel(out SelectWheel wheel, menu, page.ColorWheelPrefabOvr) || wheel == null)
        {
            LogError("dialog not created: CreateWheel returned false, so the Build press did nothing");
            return;
        }
        _wheel = wheel;
        _dialogPage = page;
        _dialogKind = kind.Value;
        _openedAt = Time.unscaledTime;
        HideBuildMenu(page, wheel);
        Log($"opened kind={kind.Value} options={options.Count} framesAfterPress={Time.frameCount - _pressFrame} last surface={NextSurface}");
    }

    /// <summary>The build menu's canvas group hidden behind the wheel and the alpha it had.</summary>
    private static CanvasGroup _hiddenMenuGroup;
    private static float _hiddenMenuAlpha;

    /// <summary>
    /// Hides the build menu behind the wheel by zeroing its canvas group's alpha. The alpha is
    /// restored on every close, confirm and abandon alike.
    /// </summary>
    private static void HideBuildMenu(BuildPreviewTabPage page, SelectWheel wheel)
    {
        BuildMenu menu = page.GetComponentInParent<BuildMenu>();
        CanvasGroup group = menu != null ? menu.CanvasGroup : null;
        if (group == null)
        {
            LogError("build menu not hidden: no BuildMenu canvas group above the build page");
            return;
        }
        // A canvas group's alpha also fades its children, so a wheel placed under the menu would
        // vanish along with it.
        if (wheel.transform.IsChildOf(menu.transform))
        {
            LogError("build menu not hidden: the wheel sits inside it");
            return;
        }
        _hiddenMenuGroup = group;
        _hiddenMenuAlpha = group.alpha;
        group.alpha = 0f;
    }

    private static void RestoreBuildMenu()
    {
        CanvasGroup group = _hiddenMenuGroup;
        _hiddenMenuGroup = null;
        // A second call finds no group and leaves the alpha untouched, so close, confirm and
        // abandon can each restore without undoing the others.
        if (group != null) group.alpha = _hiddenMenuAlpha;
    }

    /// <summary>Watches the open dialog: records whether a confirm press happened, plus a grace close for a lost dialog.</summary>
    private static void Watch()
    {
        // The flag stays set until the next Open, so a confirm on any frame of the dialog's life
        // counts.
        if (ConfirmPressedThisFrame()) _confirmSeen = true;
        // The wheel counts as lost when it is gone, or when it is inactive more than
        // CloseGraceSeconds after opening; for example, a wheel found inactive 3 seconds after
        // opening is still kept.
        if (_wheel == null || (!_wheel.IsActive && Time.unscaledTime - _openedAt > CloseGraceSeconds))
        {
            LogError("dialog closed without its close callback; treated as a cancel");
            Forget();
        }
    }

    /// <summary>Runs the button's pressed behaviour one frame after the dialog closed through it.</summary>
    private static void Continue()
    {
        // A frame after, not the same one.
        if (Time.frameCount <= _closeFrame) return;
        BuildPreviewTabPage page = _continuePage;
        _continuePage = null;
        // The page must still show the kind that was confirmed; otherwise the replay is dropped
        // rather than building something else.
        if (page == null || KindShown(page) != _continueKind)
        {
            LogError($"continue skipped: the build page no longer shows a {_continueKind}");
            return;
        }
        // With _bypass set, BeforeSelectForBuild returns true at once and the game's own handler
        // places the earthwork; finally clears the flag even if the call throws.
        _bypass = true;
        try { page.SelectForBuild(); }
        catch (Exception e) { LogError("continue threw=" + e.GetType().Name + " msg=" + e.Message); }
        finally { _bypass = false; }
    }

    private static void Forget()
    {
        RestoreBuildMenu();
        _dialogPage = null;
        _wheel = null;
    }

    /// <summary>
    /// Set by the prefix and cleared by Open; together with _pressFrame it holds a press that has
    /// no wheel yet.
    /// </summary>
    private static BuildPreviewTabPage _pressedPage;
    private static int _pressFrame;
    /// <summary>
    /// Non-null only while a wheel is open; Forget clears it together with _wheel.
    /// </summary>
    private static BuildPreviewTabPage _dialogPage;
    private static EarthworkKind _dialogKind;
    private static SelectWheel _wheel;
    private static float _openedAt;
    private static bool _confirmSeen;

    /// <summary>Where the deferred press goes once the wheel has closed.</summary>
    private static BuildPreviewTabPage _continuePage;
    private static EarthworkKind _continueKind;
    private static int _closeFrame;

    private static readonly System.Action<SelectWheel> OnBeforeCloseHandler = OnBeforeClose;
    private static Il2CppSystem.Action<SelectWheel> _onBeforeClose;

    /// <summary>
    /// The wheel's close callback: a confirmed option becomes the next Surface and the press runs on
    /// the next frame; a cancel gets nothing.
    /// </summary>
    private static void OnBeforeClose(SelectWheel wheel)
    {
        // A close that is not cancelled, but during which no click or submit was seen, is also
        // treated as a cancel.
        if (wheel.IsCancelled || !_confirmSeen)
        {
            Forget();
            return;
        }
        int index = wheel.ChosenOptionIndex;
        if (index < 0 || index >= Options.Length)
        {
            LogError($"confirmed with no option chosen: {index}");
            Forget();
            return;
        }
        Surface pick = Options[index];
        _lastPick = pick;
        // The page is taken before Forget, which clears _dialogPage; Forget does not clear
        // _dialogKind, so it can still be copied afterwards.
        BuildPreviewTabPage page = _dialogPage;
        Forget();
        _continuePage = page;
        _continueKind = _dialogKind;
        // Continue compares against this frame, so the replay runs on the next frame at the
        // earliest.
        _closeFrame = Time.frameCount;
        Log($"confirmed at framesAfterOpen={Time.frameCount - _closeFrame} option={index} kind={_dialogKind} last surface={pick}");
    }

    /// <summary>The earthwork kind the build page would build, or null outside the mod's list.</summary>
    private static EarthworkKind? KindShown(BuildPreviewTabPage page) => SurfaceChoices.KindOfTemplate(TemplateOf(page));

    private static StructureTemplate TemplateOf(BuildPreviewTabPage page)
    {
        // Anything whose item info is not a StructureTemplate yields null, which KindOfTemplate
        // then treats as unrecognised.
        Item item = page._currentItem;
        ItemInfo info = item != null ? item.info : null;
        return info != null ? info.TryCast<StructureTemplate>() : null;
    }

    /// <summary>Per-frame "did the player just confirm" probe, while the dialog is open.</summary>
    private static bool ConfirmPressedThisFrame()
    {
        if (_click == null)
        {
            // The actions are cached on first use; while the controls do not exist yet, no confirm
            // is reported.
            Controls controls = InputManager.controls;
            if (controls == null) return false;
            Controls.UIActions ui = controls.UI;
            _click = ui.Click;
            _submit = ui.Submit;
        }
        return _click.WasPerformedThisFrame() || _submit.WasPerformedThisFrame();
    }

    private static InputAction _click;
    private static InputAction _submit;

    /// <summary>
    /// True only while Continue's replayed SelectForBuild call is running.
    /// </summary>
    private static bool _bypass;

    private static void Log(string message) => Plugin.Log.LogInfo($"{Tag} {message}");

    private const string Tag = "[TidyTerrain][surface-dialog]";

    private static readonly HashSet<string> LoggedErrors = new HashSet<string>();
    private static void LogError(string message)
    {
        // Each distinct message is logged once per process because the set is never cleared;
        // messages that include changing numbers are logged once per variant.
        if (LoggedErrors.Add(message)) Plugin.Log.LogError($"{Tag} {message}");
    }
}
