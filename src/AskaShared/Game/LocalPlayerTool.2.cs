using BepInEx.Logging;
using Fusion;
using Il2CppInterop.Runtime;
using SSSGame;
using UnityEngine;

namespace AskaShared.Game;

/// <summary>
/// Shared hook for attaching components to the local player's character once it exists.
///
/// The dedupe is a GameObject-NAME search under the character: a component-type search would find
/// another mod's identically-typed copy and conclude "already attached".
///
/// The failure path reports once and gives up for the session rather than logging on every spawn.
/// </summary>
public static class LocalPlayerTool
{
    private static bool _failureLogged;

    /// <summary>
    /// This client's character: the last character that passed <see cref="AttachOnSpawn"/>'s
    /// local-player check.
    /// </summary>
    public static SSSGame.Character? LocalCharacter { get; private set; }

    /// <summary>
    /// Adds <paramref name="components"/> to a child GameObject named <paramref name="objectName"/> under
    /// <c>character</c>, once, and returns it (null when nothing ran - already attached, not the local
    /// player, or an error was caught; the failure is logged once per session).
    /// </summary>
    public static GameObject? AttachOnSpawn(Character character, ManualLogSource? log, string objectName,
        Vector3 localPosition, params System.Type[] components)
    {
        GameObject? go;
        try
        {
            // Only the character whose local authority mask is exactly 1 counts as this client's;
            // every other spawn returns before anything is recorded.
            if (character == null ||
                !character.IsPlayer() ||
                ((NetworkBehaviour)character).GetLocalAuthorityMask() != 1)
            {
                return null;
            }

            // Set before the name check and dedupe, so a repeat spawn of an already-equipped
            // character still refreshes it.
            LocalCharacter = character;

            // The dedupe name is a required parameter so that separate mods bundling this helper do not
            // mistake each other's object for their own.
            if (string.IsNullOrEmpty(objectName))
            {
                throw new System.ArgumentException("objectName is required and must be unique to this mod.", nameof(objectName));
            }

            var holder = character.gameObject.transform;
            // Transform.Find matches direct children by name only, so an object of the same name
            // deeper in the hierarchy does not block attaching.
            if (holder.Find(objectName) != null)
            {
                return null;
            }

            go = new GameObject(objectName);
            // False keeps local coordinates, so the next line's position is relative to the
            // character.
            go.transform.SetParent(holder, false);
            go.transform.localPosition = localPosition;

            if (components != null)
            {
                foreach (var component in components)
                {
                    // Null entries in the params array are skipped rather than failing the whole
                    // attach.
                    if (component != null)
                    {
                        go.AddComponent(Il2CppType.From(component));
                    }
                }
            }

            log?.LogInfo($"{objectName} attached to local player '{character.gameObject.name}'.");
        }
        catch (System.Exception ex)
        {
            // Any throw, including the missing-name argument error, is reported at most once per
            // session; later failures return null silently.
            if (!_failureLogged)
            {
                _failureLogged = true;
                log?.LogError($"{objectName}: attaching to the local player threw - this mod will do nothing this session, reported once rather than once per spawn: {ex}");
            }
            return null;
        }

        return go;
    }
}
