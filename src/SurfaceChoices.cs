/*
 * Keeps the Surface the player chose for each placed earthwork and carries those choices across
 * saves. In memory each choice is keyed by the structure's instance id, and on disk by a structure
 * id, so Load rebinds the file's entries to live structures and Collect converts them back. Tick
 * must find and read the session's file before BeforeSave will collect anything. BeforeSave then
 * hands its record and path to AfterSave through the shared pending fields. Vegetation components
 * find their earthwork through EarthworkOf, and ResetForWorld clears both of its caches along with
 * the file state.
 */
namespace AskaTidyTerrain;

using System;
using System.Collections.Generic;
using System.IO;
using SandSailorStudio.Storage;
using SSSGame;
using UnityEngine;

/// <summary>
/// The Surface behind each earthwork the player chose one for. The choices live in a file of this
/// mod's own in the session's storage directory; if that directory does not resolve at save time,
/// the save writes none.
/// </summary>
internal static class SurfaceChoices
{
    /// <summary>
    /// Used only in log messages here; SurfaceOf returns Surface.Dirt directly when nothing was
    /// chosen.
    /// </summary>
    internal const Surface DefaultSurface = Surface.Dirt;
    private const string Tag = "[TidyTerrain][surface-record]";
    /// <summary>
    /// TryGetFilePath joins this name onto the session's storage directory; AfterSave first writes
    /// to a sibling with a .tmp suffix.
    /// </summary>
    private const string FileName = "tidyterrain-surface";

    /// <summary>The vanilla template every level-only placement comes from.</summary>
    internal const string LevelFieldTemplate = "Item_Structures_TerrainLevelField";
    /// <summary>
    /// KindOfTemplate recognises this by name and, like the smaller field, maps it to
    /// EarthworkKind.LevelField.
    /// </summary>
    private const string LargeLevelFieldTemplate = "Item_Structures_TerrainLevelFieldLarge";
    /// <summary>
    /// EarthworkOf and Carries match this by name; a path maker's kind comes from its structure's
    /// TemplateID rather than from its template.
    /// </summary>
    private const string PathMakerTemplate = "Item_Structures_TerrainSplineLevel";

    // How long Tick waits before it tries to resolve the session's file again.
    private const float RetrySeconds = 0.5f;

    /// <summary>
    /// TryGetFilePath finds this lazily, and it is kept until ResetForWorld.
    /// </summary>
    private static StorageManager _storage;
    /// <summary>
    /// Set once the file was found absent, was read, or failed to read; after that Tick stops
    /// retrying.
    /// </summary>
    private static bool _loaded;

    /// <summary>The record BeforeSave collected, written by AfterSave.</summary>
    private static SurfaceRecord _pendingRecord;
    /// <summary>
    /// Set together with _pendingRecord; AfterSave clears both before it writes.
    /// </summary>
    private static string _pendingPath;

    /// <summary>
    /// Holds the Structure itself so Collect can read its current structure id at save time.
    /// </summary>
    private struct Choice
    {
        public Structure Structure;
        public EarthworkKind Kind;
        public Surface Surface;
    }

    // Keyed by the earthwork's instance id, which is only valid within one boot; the file holds
    // structure ids instead.
    private static readonly Dictionary<int, Choice> _choices = new Dictionary<int, Choice>();

    /// <summary>
    /// The resolved owner of a vegetation component, cached so GetComponentInParent runs once per
    /// component.
    /// </summary>
    private struct Owner
    {
        // The instance id of the structure the component belongs to, 0 when there is none.
        public int Key;

        /// <summary>Null when the structure lies outside this mod's model.</summary>
        public EarthworkKind? Kind;

        /// <summary>The structure the component belongs to.</summary>
        public Structure Structure;

        // Whether the structure's own template is the path maker's Item_Structures_TerrainSplineLevel.
        public bool PathMaker;
    }

    // Per component instance id: the structure it belongs to, resolved once.
    private static readonly Dictionary<int, Owner> _owners = new Dictionary<int, Owner>();

    /// <summary>
    /// Returns the mod's own kind when TotalTerrainIds knows the template id,
    /// EarthworkKind.LevelField for either vanilla level-field template matched by name, and null
    /// for anything else, including a null template.
    /// </summary>
    internal static EarthworkKind? KindOfTemplate(StructureTemplate template)
    {
        if (template == null) return null;
        // The mod's own earthworks are known by their ids first.
        EarthworkKind? byId = TotalTerrainIds.KindOf(template.id);
        if (byId != null) return byId;
        string name = template.name;
        if (name == LevelFieldTemplate || name == LargeLevelFieldTemplate) return EarthworkKind.LevelField;
        return null;
    }

    internal static EarthworkKind? KindOf(Structure structure) =>
        structure != null ? KindOfTemplate(structure.Template) : null;

    /// <summary>Whether an earthwork of this kind carries a Surface.</summary>
    internal static bool HasSurface(EarthworkKind? kind) => kind.HasValue && SurfaceRecord.Holds(kind.Value);

    /// <summary>
    /// The earthwork a vegetation component belongs to and its kind, through a cache keyed by the
    /// component's own instance id.
    /// </summary>
    internal static (int key, EarthworkKind? kind) EarthworkOf(Component part)
    {
        int id = part.GetInstanceID();
        if (!_owners.TryGetValue(id, out Owner owner))
        {
            // A component with no Structure above it caches Key 0 and a null Kind, so later calls
            // skip the search as well.
            Structure structure = part.GetComponentInParent<Structure>();
            StructureTemplate template = structure != null ? structure.Template : null;
            owner = new Owner
            {
                Key = structure != null ? structure.GetInstanceID() : 0,
                Kind = KindOfTemplate(template),
                Structure = structure,
                PathMaker = template != null && template.name == PathMakerTemplate,
            };
            // Entries stay for the whole world; only ResetForWorld clears this cache.
            _owners[id] = owner;
        }
        // A recorded choice wins over the template, so an earthwork bound at placement or at load
        // answers with the kind stored for it.
        if (_choices.TryGetValue(owner.Key, out Choice choice)) return (owner.Key, choice.Kind);
        // A path maker answers with the kind its structure's template id names.
        if (owner.PathMaker && owner.Structure != null) return (owner.Key, TotalTerrainIds.KindOf(owner.Structure.TemplateID));
        return (owner.Key, owner.Kind);
    }

    /// <summary>
    /// The template id of the Level earthwork behind <paramref name="part"/>, or null for anything else.
    /// </summary>
    internal static int? LevelTemplateId(Component part)
    {
        (_, EarthworkKind? kind) = EarthworkOf(part);
        // EarthworkOf has just cached this component's Owner, so this lookup reads that entry; any
        // kind other than Level, or a destroyed structure, gives null.
        if (kind != EarthworkKind.Level ||
            !_owners.TryGetValue(part.GetInstanceID(), out Owner owner) ||
            owner.Structure == null) return null;
        return owner.Structure.TemplateID;
    }

    /// <summary>The Surface a structure's layers carry; dirt when none was chosen.</summary>
    internal static Surface SurfaceOf(int structureKey) =>
        _choices.TryGetValue(structureKey, out Choice choice) ? choice.Surface : Surface.Dirt;

    /// <summary>Binds a Surface to the earthwork the placement dialog just created, by instance identity.</summary>
    internal static void SetChoice(Structure earthwork, EarthworkKind kind, Surface surface) =>
        _choices[earthwork.GetInstanceID()] = new Choice { Structure = earthwork, Kind = kind, Surface = surface };

    /// <summary>
    /// Whether a placed structure's own template may carry <paramref name="kind"/>: its own kind, or
    /// the kind a path maker or a level field carries for its pair.
    /// </summary>
    private static bool Carries(StructureTemplate template, EarthworkKind kind)
    {
        if (template == null) return false;
        EarthworkKind? own = KindOfTemplate(template);
        if (own == kind) return true;
        // Example: a file entry of kind Level on a structure built from
        // Item_Structures_TerrainLevelField passes through the switch, while a LevelField entry on
        // that same structure matches at the own-kind check.
        return kind switch
        {
            EarthworkKind.LevelField => template.name == PathMakerTemplate,
            EarthworkKind.Level => template.name == LevelFieldTemplate,
            _ => false,
        };
    }

    /// <summary>Set when the file could not be read, so this world never writes over it.</summary>
    private static bool _readOnly;

    /// <summary>When Tick next tries to resolve the session's file.</summary>
    private static float _retryAt;

    /// <summary>Forgets the previous world's bindings and file state.</summary>
    internal static void ResetForWorld()
    {
        _choices.Clear();
        _owners.Clear();
        _storage = null;
        // With _loaded false, Tick looks for the new session's file again and BeforeSave skips
        // saving until that file has been read.
        _loaded = false;
        _readOnly = false;
        _retryAt = 0f;
    }

    /// <summary>Whether this world's file has been read; until then <see cref="BeforeSave"/> must not overwrite it with memory that was still empty.</summary>
    internal static bool Loaded => _loaded;

    internal static void Tick()
    {
        // Until the file is resolved, Tick retries at most once every RetrySeconds of unscaled
        // time, so pausing does not stop it; once _loaded is set it returns at once.
        if (_loaded || Time.unscaledTime < _retryAt) return;
        _retryAt = Time.unscaledTime + RetrySeconds;
        try
        {
            // An unresolved session leaves _loaded false, so the next retry tries again.
            if (!TryGetFilePath(out string session, out string path)) return;
            // Set before Load so that a missing file also counts as read and saving can begin.
            _loaded = true;
            Load(session, path);
        }
        catch (Exception e)
        {
            // A throw marks the world as loaded but read-only, which keeps BeforeSave from
            // overwriting a file that was never parsed.
            _loaded = true;
            _readOnly = true;
            Plugin.Log.LogError($"{Tag} reading the Surface record threw, so every earthwork strokes with {DefaultSurface} and the file is not written this world: {e}");
        }
    }

    private static void Load(string session, string path)
    {
        if (!File.Exists(path))
        {
            // A fresh world: nothing is bound, and the first save creates the file.
            Plugin.Log.LogInfo($"{Tag} session={session} no record yet");
            return;
        }
        // A file that cannot be read is a real world's record, so the saves that follow must never
        // overwrite it with whatever memory happened to hold.
        if (!SurfaceRecord.TryRead(File.ReadAllText(path), out SurfaceRecord record))
        {
            _readOnly = true;
            Plugin.Log.LogError($"{Tag} {path} cannot be read; it is left as it is, every earthwork strokes with {DefaultSurface} and no Surface chosen this world is saved");
            return;
        }
        if (record.SkippedBiomePainters > 0)
            Plugin.Log.LogInfo($"{Tag} session={session} skipped {record.SkippedBiomePainters} Biome Painter line(s) from an unreleased dev build; the next save drops them");
        // Instance identity is only valid within one boot, so the file holds structure ids; the kind
        // check keeps an unrelated structure on that same id unpainted.
        int settlements = 0, bound = 0;
        // Walks every settlement's list and looks each structure's id up in the record.
        foreach (Settlement settlement in UnityEngine.Object.FindObjectsOfType<Settlement>())
        {
            Il2CppSystem.Collections.Generic.List<Structure> structures = settlement != null ? settlement.GetStructures() : null;
            if (structures == null) continue;
            settlements++;
            for (int index = 0; index < structures.Count; index++)
            {
                Structure structure = structures[index];
                // Structures whose id has no entry in the record are skipped without touching them.
                if (structure == null || !record.TryGet(structure.GetStructureID(), out EarthworkKind kind, out Surface surface)) continue;
                // Carries lets a level field keep a Level choice and a path maker keep a
                // LevelField choice; any other mismatch stays unbound.
                if (!Carries(structure.Template, kind)) continue;
                // Binding through SetChoice also makes EarthworkOf answer with the stored kind for
                // this structure's components.
                SetChoice(structure, kind, surface);
                bound++;
            }
        }
        Plugin.Log.LogInfo($"{Tag} session={session} settlements={settlements} records={record.Count} boundToEarthworks={bound}");
    }

    /// <summary>
    /// Runs before the game's save: collects this world's choices for <see cref="AfterSave"/> to write.
    /// A world whose file was not read, or could not be read, writes nothing.
    /// </summary>
    public static void BeforeSave()
    {
        // Cleared first so a skipped or failed collection leaves AfterSave nothing to write, even
        // if the previous save's values were never used.
        _pendingRecord = null;
        _pendingPath = null;
        try
        {
            // A file with zero earthworks would read as "fresh world, no record yet" on the next
            // boot and every Surface the player picked would be gone for good.
            if (!_loaded || _readOnly)
            {
                Plugin.Log.LogInfo($"{Tag} save skipped: the record was {(_readOnly ? "unreadable" : "not read yet")} this world");
                return;
            }
            // The path is resolved again here rather than taken from Tick, so the session active
            // at save time decides where the record goes.
            if (!TryGetFilePath(out string session, out string path))
            {
                Plugin.Log.LogError($"{Tag} save skipped: the save session's directory did not resolve");
                return;
            }
            // Collecting happens before the game saves, so AfterSave only has to serialise and
            // move a file.
            _pendingRecord = Collect();
            _pendingPath = path;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Tag} collecting the Surface record threw, so this save writes none: {e}");
        }
    }

    /// <summary>
    /// Runs after the game's save: writes the collected record to a ".tmp" sibling and then moves it
    /// over the record, so a process killed between the write and the move leaves the previous record
    /// intact rather than a truncated file.
    /// </summary>
    public static void AfterSave()
    {
        // Taken and cleared up front, so a failed write is not repeated by a later AfterSave
        // without a fresh BeforeSave.
        SurfaceRecord record = _pendingRecord;
        string path = _pendingPath;
        _pendingRecord = null;
        _pendingPath = null;
        // Null whenever BeforeSave skipped or threw.
        if (record == null) return;
        try
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, record.Write());
            // The overwrite flag replaces an existing record; on the first save there is none, and
            // the move simply renames the file.
            File.Move(tmp, path, true);
            Plugin.Log.LogInfo($"{Tag} saved records={record.Count} path={path}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"{Tag} writing the Surface record threw; the save itself is unaffected: {e}");
        }
    }

    /// <summary>Snapshots this session's bindings by structure id.</summary>
    private static SurfaceRecord Collect()
    {
        SurfaceRecord record = new SurfaceRecord();
        // A binding whose structure no longer exists has nothing left to describe, and keeping it
        // would hold the earthwork's reference forever.
        List<int> dead = new List<int>();
        foreach (KeyValuePair<int, Choice> entry in _choices)
        {
            Structure structure = entry.Value.Structure;
            // A structure id below zero, or a destroyed structure, marks the entry as dead; dead
            // entries are removed after the loop because the dictionary cannot change while it is
            // being enumerated.
            int id = structure != null ? structure.GetStructureID() : -1;
            if (id < 0) { dead.Add(entry.Key); continue; }
            record.Set(id, entry.Value.Kind, entry.Value.Surface);
        }
        foreach (int id in dead) _choices.Remove(id);
        return record;
    }

    /// <summary>The active session and the path of this mod's file in its storage directory.</summary>
    internal static bool TryGetFilePath(out string session, out string path)
    {
        session = null;
        path = null;
        // The StorageManager is searched for once and cached; if the search finds nothing, the
        // next call searches again.
        if (_storage == null) _storage = UnityEngine.Object.FindObjectOfType<StorageManager>();
        session = _storage != null ? _storage.ActiveSessionID : null;
        // Fails when there is no active session, when the session has no storage path, or when the
        // directory is empty; in every such case both outputs stay null.
        if (string.IsNullOrEmpty(session) || !_storage.TryGetSessionStoragePath(session, out string directory) ||
            string.IsNullOrEmpty(directory)) return false;
        path = Path.Combine(directory, FileName);
        return true;
    }
}
