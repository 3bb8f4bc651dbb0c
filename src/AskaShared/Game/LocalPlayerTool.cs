/*
 * Register stores each mod's request and hooks the scene-loaded event when the first request
 * arrives. Each scene load looks up the PlayerManager and subscribes to its player-spawn event
 * once per manager instance. On every spawn the local character is read and stored, then each
 * registration gets its child object. All failures share one flag, so only the first error of the
 * session is logged across every registering mod.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SandSailorStudio;
using SSSGame;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;

namespace AskaShared.Game;

/// <summary>
/// Attaches a mod's MonoBehaviours to the local player character. Each registration names a child
/// GameObject and the components to add to it; on every player spawn the child is created under the
/// character unless one with that name already exists. Failures are logged once per session.
/// </summary>
public static class LocalPlayerTool
{
    private const string WorldScene = "StreamingWorld";
    /// <summary>
    /// Kept in registration order; Registrations[0].Log is used for messages that concern all
    /// registrations.
    /// </summary>
    private static readonly List<Registration> Registrations = new List<Registration>();
    /// <summary>
    /// Instance ids of managers already subscribed, so a later scene load that finds the same
    /// manager does not add a second spawn listener; the set is never cleared.
    /// </summary>
    private static readonly HashSet<int> SubscribedManagers = new HashSet<int>();
    /// <summary>
    /// One flag for every registration: after any mod's first failure, later failures from all mods
    /// are silent.
    /// </summary>
    private static bool _failureLogged;

    private sealed class Registration
    {
        public ManualLogSource Log;
        public string ObjectName;
        public Vector3 LocalPosition;
        public Type[] Components;
    }

    /// <summary>
    /// Null until the first spawn, then replaced on each spawn; no shown code resets it.
    /// </summary>
    public static Character LocalCharacter { get; private set; }

    public static void Register(
        ManualLogSource log, string objectName, Vector3 localPosition, params Type[] components)
    {
        if (log == null)
            throw new ArgumentNullException(nameof(log));
        if (string.IsNullOrEmpty(objectName))
            throw new ArgumentException("objectName is required and must be unique to this mod.", nameof(objectName));
        // The handler is hooked only on the first registration, and it walks the whole list, so
        // registrations added later still attach on the next spawn.
        if (Registrations.Count == 0)
        {
            SceneManager.sceneLoaded += DelegateSupport.ConvertDelegate<UnityAction<Scene, LoadSceneMode>>(
                (Action<Scene, LoadSceneMode>)OnSceneLoaded);
        }

        Registrations.Add(new Registration
        {
            Log = log,
            ObjectName = objectName,
            LocalPosition = localPosition,
            Components = components ?? Array.Empty<Type>()
        });
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        try
        {
            // This runs for every scene; a missing manager is reported only when the world scene
            // loads, and every other scene returns silently.
            if (!GameManagers.TryGet(out PlayerManager manager) || manager == null)
            {
                if (scene.name == WorldScene)
                {
                    Registrations[0].Log.LogError(
                        $"No PlayerManager when the world scene '{WorldScene}' loaded; the player tools " +
                        $"{ObjectNames()} will not attach in this world.");
                }
                return;
            }

            // HashSet.Add returns false for an id it already holds, which ends the subscription
            // here.
            if (!SubscribedManagers.Add(manager.GetInstanceID()))
                return;

            // The lambda captures this manager, so each spawn reads the local player from the
            // manager that raised the event.
            manager.OnPlayerSpawned.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(
                (Action)(() => OnPlayerSpawned(manager))));
        }
        catch (Exception ex)
        {
            LogFailureOnce(Registrations[0].Log,
                "subscribing to the player spawn event threw - the player tools " + ObjectNames() +
                " may not attach", ex);
        }
    }

    private static void OnPlayerSpawned(PlayerManager manager)
    {
        Character character;
        try
        {
            // The ?. covers a missing LocalPlayer; that case and a null character both end up in
            // the catch below.
            character = manager.LocalPlayer?.playerCharacter;
            if (character == null)
                throw new InvalidOperationException(
                    "PlayerManager.OnPlayerSpawned fired with no local player character.");
            LocalCharacter = character;
        }
        catch (Exception ex)
        {
            LogFailureOnce(Registrations[0].Log, "reading the local character threw - the player tools " +
                ObjectNames() + " did not attach", ex);
            return;
        }

        // Each registration has its own try, so one mod's failing component does not stop the
        // others from attaching.
        foreach (Registration registration in Registrations)
        {
            try
            {
                Attach(character, registration);
            }
            catch (Exception ex)
            {
                LogFailureOnce(registration.Log, registration.ObjectName +
                    ": attaching to the local player threw - it will do nothing in this world", ex);
            }
        }
    }

    private static void Attach(Character character, Registration registration)
    {
        Transform characterRoot = character.gameObject.transform;
        // Find matches direct children by name, so a respawn of the same character does not add
        // duplicates, and two mods using the same name would block each other.
        if (characterRoot.Find(registration.ObjectName) != null)
            return;

        GameObject obj = new GameObject(registration.ObjectName);
        // Parenting with worldPositionStays false keeps the new object's local values, so the next
        // line places it relative to the character.
        obj.transform.SetParent(characterRoot, false);
        obj.transform.localPosition = registration.LocalPosition;
        foreach (Type component in registration.Components)
            obj.AddComponent(Il2CppType.From(component));
        registration.Log.LogInfo($"{registration.ObjectName} attached to local player '" +
                                 $"{character.gameObject.name}'.");
    }

    private static void LogFailureOnce(ManualLogSource log, string message, Exception ex)
    {
        if (_failureLogged)
        {
            return;
        }
        _failureLogged = true;
        log.LogError($"{message}; reported once per session: {ex}");
    }

    /// <summary>
    /// Builds the quoted list used in error text, for example "'ToolA', 'ToolB'".
    /// </summary>
    private static string ObjectNames()
    {
        string[] quoted = new string[Registrations.Count];
        for (int i = 0; i < quoted.Length; i++)
            quoted[i] = "'" + Registrations[i].ObjectName + "'";
        return string.Join(", ", quoted);
    }
}
