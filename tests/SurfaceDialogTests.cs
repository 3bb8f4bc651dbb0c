/*
 * Checks the surface wheel that opens when the player presses Build on an earthwork template. The
 * press is held back, a SelectWheel opens on the next frame with five surface options whose icons
 * come from terrain layer textures, and the build menu is hidden meanwhile. Confirming an option
 * replays the press, so the game builds the structure and SurfaceChoices records the surface for
 * it. Cancelling, closing without confirm, a changed page, another item, or the mod off build
 * nothing or leave the press to the game. LayerConfig gives known greys, so icon colours can be
 * checked.
 */
using System.Linq;
using AskaTidyTerrain;
using SandSailorStudio.Inventory;
using SSSGame;
using SSSGame.UI;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The host's part around the build menu: templates, build pages, the layer textures and the player's wheel input.</summary>
internal static class BuildUi
{
    public const string LevelField = "Item_Structures_TerrainLevelField";

    /// <summary>
    /// Every template gets a 4 x 4 icon sprite, which the wheel shows for every option when no
    /// layer config is loaded.
    /// </summary>
    public static StructureTemplate Template(string name, int id = 0) => new()
    {
        name = name,
        id = id,
        icon = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f)),
    };

    /// <summary>A build page showing the template, inside a build menu with its canvas group.</summary>
    public static BuildPreviewTabPage Page(StructureTemplate template)
    {
        var menu = new GameObject("BuildMenu");
        menu.AddComponent<BuildMenu>();
        menu.AddComponent<CanvasGroup>();
        var page = new GameObject("BuildPreviewTabPage").AddComponent<BuildPreviewTabPage>();
        // The page sits under an object holding BuildMenu and a CanvasGroup, so MenuAlpha finds
        // them through GetComponentInParent.
        page.transform.SetParent(menu.transform);
        page._currentItem = new Item { info = template };
        // The controls are created on first use and then shared by every later page.
        InputManager.controls ??= new Controls();
        return page;
    }

    /// <summary>
    /// The tests expect 0 while a wheel is open and 1 once it has closed.
    /// </summary>
    public static float MenuAlpha(BuildPreviewTabPage page) => page.GetComponentInParent<BuildMenu>().CanvasGroup.alpha;

    /// <summary>Presses Build and runs a frame; the wheel that opened, if any.</summary>
    public static SelectWheel Press(BuildPreviewTabPage page)
    {
        page.SelectForBuild();
        // The wheel appears only after a frame, and FindObjectOfType returns null when there is
        // none.
        Host.RunFrame();
        return Object.FindObjectOfType<SelectWheel>();
    }

    /// <summary>The player clicks (or submits) on an option: the input is seen in a frame, the wheel closes, a frame runs.</summary>
    public static void Confirm(SelectWheel wheel, Surface surface, bool submit = false)
    {
        var ui = InputManager.controls.UI;
        (submit ? ui.Submit : ui.Click).Perform();
        // The input must be seen in a frame before Choose, because Choose alone, with no performed
        // input, builds nothing.
        Host.RunFrame();
        wheel.Choose((int)surface);
        Host.RunFrame();
    }

    /// <summary>Presses Build on the template, confirms the surface; the structure the replay created.</summary>
    public static Structure Place(Settlement settlement, StructureTemplate template, Surface surface, bool submit = false)
    {
        Confirm(Press(Page(template)), surface, submit);
        // The structure the replay created is the last one added to the settlement.
        return settlement.GetStructures().Last();
    }
}

public class SurfaceDialogTests
{
    /// <summary>The loaded terrain layer config: nine layers, each slice of one 512 px array a grey of 20 * (slice + 1) at mip 1, black at mip 0.</summary>
    private static void LayerConfig()
    {
        var config = new TerrainMaterialLayerConfig { name = "TerrainForest_MaterialLayerConfig" };
        // The array is 512 px with mips, so mip 1 is 256 px and takes 256 * 256 pixels per slice.
        var array = new Texture2DArray(512, 512, 9, TextureFormat.DXT5, true);
        for (var slice = 0; slice < 9; slice++)
        {
            // The slices 0 to 8 give greys 20, 40, ..., 180.
            var grey = (byte)(20 * (slice + 1));
            array.SetPixels32(Enumerable.Repeat(new Color32(grey, grey, grey, 255), 256 * 256).ToArray(), slice, 1);
            config.layers.Add(new TerrainMaterialLayer { arrayIndex = 0, slice = slice });
        }
        config.DiffuseArrays.Add(array);
    }

    /// <summary>A picture's distinct colours, read back as the GPU holds them.</summary>
    private static (byte r, byte g, byte b)[] Colours(Sprite picture)
    {
        // The icon is blitted into an sRGB ARGB32 target and read back with ReadPixels, giving the
        // colours as the GPU holds them.
        var target = RenderTexture.GetTemporary(picture.texture.width, picture.texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Graphics.Blit(picture.texture, target);
        RenderTexture.active = target;
        var read = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
        read.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0);
        RenderTexture.active = null;
        // Distinct reduces a flat icon to a single colour.
        return read.GetPixels32().Select(c => (c.r, c.g, c.b)).Distinct().ToArray();
    }

    [Fact]
    public void A_confirmed_surface_replays_the_press_and_binds_the_built_level_field_to_it()
    {
        using var world = new World();
        LayerConfig();
        var template = BuildUi.Template(BuildUi.LevelField);
        var page = BuildUi.Page(template);

        page.SelectForBuild();
        // Right after the press no wheel exists; it opens only on the next frame.
        Assert.Null(Object.FindObjectOfType<SelectWheel>());
        Host.RunFrame();
        var wheel = Object.FindObjectOfType<SelectWheel>();
        var options = wheel.Params.options.ToArray();
        Assert.Equal(new[] { "Dirt", "Natural", "Bare", "Path", "Road" }, options.Select(o => o.text));
        Assert.Equal(0f, BuildUi.MenuAlpha(page));
        // While the wheel is open the menu is hidden and nothing has been built.
        Assert.Empty(world.Settlement.GetStructures());

        // The layer's grey at mip 1 (256 px), brightened by a tenth; Natural is Bare's grass with tufts.
        Assert.Equal(new[] { ((byte)110, (byte)110, (byte)110) }, Colours(options[0].icon));
        Assert.Equal(new[] { ((byte)44, (byte)44, (byte)44) }, Colours(options[2].icon));
        Assert.Equal(new[] { ((byte)132, (byte)132, (byte)132) }, Colours(options[3].icon));
        // 198 is 180 * 1.1, slice 8's grey; likewise 110, 44 and 132 come from slices 4, 1 and 5.
        Assert.Equal(new[] { ((byte)198, (byte)198, (byte)198) }, Colours(options[4].icon));
        var natural = Colours(options[1].icon);
        Assert.Contains(((byte)44, (byte)44, (byte)44), natural);
        // Natural has Bare's grey plus at least one colour where green leads red and blue.
        Assert.Contains(natural, c => c.g > c.r && c.g > c.b);

        BuildUi.Confirm(wheel, Surface.Path);
        var built = Assert.Single(world.Settlement.GetStructures());
        Assert.Same(template, built.Template);
        Assert.Equal(Surface.Path, SurfaceChoices.SurfaceOf(built.GetInstanceID()));
        // The menu shows again once the confirmed build is done.
        Assert.Equal(1f, BuildUi.MenuAlpha(page));
    }

    [Fact]
    public void A_cancel_a_close_without_confirm_or_a_page_changed_before_the_replay_builds_nothing()
    {
        using var world = new World();
        var page = BuildUi.Page(BuildUi.Template(BuildUi.LevelField));

        // Cancel closes the wheel and brings the menu back.
        BuildUi.Press(page).Cancel();
        Assert.Equal(1f, BuildUi.MenuAlpha(page));

        // Choose with no click or submit seen counts as a close without confirm.
        BuildUi.Press(page).Choose((int)Surface.Road);
        Assert.Equal(1f, BuildUi.MenuAlpha(page));

        var wheel = BuildUi.Press(page);
        InputManager.controls.UI.Submit.Perform();
        Host.RunFrame();
        wheel.Choose((int)Surface.Road);
        // The page switches to a wall after the confirm but before the replay, and 0.3 s of frames
        // lets the replay find it.
        page._currentItem = new Item { info = BuildUi.Template("Item_Structures_Wall", 77) };
        World.Seconds(0.3f);

        Assert.Empty(world.Settlement.GetStructures());
        Assert.True(World.Logged("continue skipped: the build page no longer shows a LevelField"));
    }

    [Fact]
    public void A_press_on_another_item_or_with_the_mod_off_is_the_games_own()
    {
        using var world = new World();
        BuildUi.Page(BuildUi.Template("Item_Structures_Wall", 77)).SelectForBuild();
        // A wall press builds at once, with no frame needed.
        Assert.Single(world.Settlement.GetStructures());

        Plugin.ConfigEnabled.Value = false;
        // With the mod off, a LevelField press also builds at once, and no wheel opens on the next
        // frame.
        BuildUi.Page(BuildUi.Template(BuildUi.LevelField)).SelectForBuild();
        Assert.Equal(2, world.Settlement.GetStructures().Count);

        Host.RunFrame();
        Assert.Null(Object.FindObjectOfType<SelectWheel>());
    }

    [Fact]
    public void Without_the_layer_config_every_option_shows_the_earthworks_icon()
    {
        using var world = new World();
        var template = BuildUi.Template("Rectangle", TotalTerrainIds.Rectangle);

        var wheel = BuildUi.Press(BuildUi.Page(template));

        // With no layer config, each option reuses the template's own icon.
        Assert.All(wheel.Params.options, o => Assert.Same(template.icon, o.icon));
    }

    [Fact]
    public void A_wheel_lost_without_its_close_is_dropped_after_its_grace_time()
    {
        using var world = new World();
        var page = BuildUi.Page(BuildUi.Template(BuildUi.LevelField));
        var lost = BuildUi.Press(page);
        // Deactivating the wheel loses it without its close callback running.
        lost.gameObject.SetActive(false);

        World.Seconds(3f);
        Assert.Equal(0f, BuildUi.MenuAlpha(page));
        // 3 s later the lost wheel still counts as open: the menu stays hidden and a new press
        // opens no wheel.
        Assert.Null(BuildUi.Press(page));

        World.Seconds(2.5f);
        Assert.Equal(1f, BuildUi.MenuAlpha(page));
        // By 5.5 s the grace time has passed, so the lost wheel is treated as a cancel and a press
        // works again.
        Assert.True(World.Logged("dialog closed without its close callback; treated as a cancel"));
        Assert.NotNull(BuildUi.Press(page));
    }
}
