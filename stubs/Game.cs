// Stand-in for the game's own classes (Character, CharacterAfflictions, UI_Notifications,
// MapHandler), not the game. Only what the plug-in reads and calls: positions, statuses, stamina,
// forces summed up (no physics), and notices printed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviourPun
{
    public static List<Character> AllCharacters = new List<Character>();

    public bool isBot;
    public bool inAirport;
    public Component Ghost;   // null unless the player is a ghost
    public CharacterRefs refs = new CharacterRefs();
    float stamina = 100f;

    public class CharacterRefs
    {
        public CharacterAfflictions afflictions;
    }

    public bool IsLocal => photonView != null && photonView.IsMine;

    public Vector3 Center
    {
        get => transform.position;
        set => transform.position = value;
    }

    public Vector3 Head => Center + Vector3.up * 0.5f;

    /// <summary>Not the game's: the sum of the forces this character received.</summary>
    public Vector3 ReceivedForce { get; set; }

    public float GetTotalStamina() => stamina;

    public void AddStamina(float amount) => stamina = Math.Max(0f, stamina + amount);

    [PunRPC]
    public void RPCA_AddForceAtPosition(Vector3 force, Vector3 position, float radius)
    {
        ReceivedForce += force;
    }

    // A real method, since it is what the plug-in's Harmony patch extends.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        refs.afflictions = GetComponent<CharacterAfflictions>();
        AllCharacters.Add(this);
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury = 0, Hunger = 1, Cold = 2, Poison = 3 }

    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];

    public void AddStatus(STATUSTYPE type, float amount, bool a, bool b, bool c, bool d)
    {
        currentStatuses[(int)type] = Mathf.Clamp01(currentStatuses[(int)type] + amount);
    }
}

public class UI_Notifications : MonoBehaviour
{
    /// <summary>Not the game's: every notice shown, for the host and tests to read.</summary>
    public static readonly List<string> Shown = new List<string>();

    public void AddNotification(string text)
    {
        Shown.Add(text);
        Console.WriteLine("[notice] " + text);
    }
}

public class MapHandler : MonoBehaviour
{
    public static int CurrentSegmentNumber { get; set; }
}
