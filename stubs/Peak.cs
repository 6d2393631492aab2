// Stand-in fuer das Spiel PEAK (globaler Namespace, Peak.Afflictions, Zorro.Core): Charakter, Statuswerte, Interaktion, Sprache.
using System;
using System.Collections.Generic;
using Peak.Afflictions;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>Spielfigur; die erste lebende wird lokal.</summary>
public class Character : MonoBehaviour
{
    /// <summary>
    /// Nothing but the first Character to wake here, only if none is set yet, becomes
    /// localCharacter.
    /// </summary>
    public static Character localCharacter;
    public CharacterData data;
    public CharacterRefs refs;
    public bool IsLocal => this == localCharacter;

    public class CharacterRefs { public CharacterAfflictions afflictions; }

    private void Awake()
    {
        data ??= new CharacterData();
        var afflictions = GetComponent<CharacterAfflictions>();
        if (afflictions == null) afflictions = gameObject.AddComponent<CharacterAfflictions>();
        refs = new CharacterRefs { afflictions = afflictions };
        if (localCharacter == null) localCharacter = this;
    }
}

/// <summary>Zustand der Figur.</summary>
public class CharacterData
{
    public bool dead;
    public bool fullyPassedOut;
}

/// <summary>Statuswerte (Summe hoechstens 1) und laufende Effekte.</summary>
public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Curse }

    private readonly float[] _status = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public List<Affliction> afflictionList = new List<Affliction>();

    public Character character => GetComponent<Character>();

    public float statusSum
    {
        get { float sum = 0f; foreach (var v in _status) sum += v; return sum; }
    }

    public float GetCurrentStatus(STATUSTYPE statusType) => _status[(int)statusType];

    /// <summary>Erhoeht einen Status bis zur Summe 1; false, wenn nichts hinzukommt.</summary>
    public bool AddStatus(STATUSTYPE statusType, float amount, bool flag1 = false, bool flag2 = false,
        bool flag3 = false, bool flag4 = false, bool flag5 = false)
    {
        var c = character;
        if (c != null && c.data != null && c.data.dead) return false;
        var room = 1f - statusSum;
        if (amount <= 0f || room <= 0.0001f) return false;
        _status[(int)statusType] += Math.Min(amount, room);
        return true;
    }

    /// <summary>Senkt einen Status, nicht unter 0.</summary>
    public void SubtractStatus(STATUSTYPE statusType, float amount, bool flag1 = false, bool flag2 = false)
    {
        if (amount > 0f) _status[(int)statusType] = Math.Max(0f, _status[(int)statusType] - amount);
    }

    public void AddAffliction(Affliction affliction)
    {
        if (affliction != null) afflictionList.Add(affliction);
    }
}

/// <summary>
/// In the game, Campfire is a component with its own state and behaviour; in this stub it is an
/// empty marker, and only its transform has any effect.
/// </summary>
public class Campfire : MonoBehaviour { }

/// <summary>Interaktion des Spielers: Reichweite.</summary>
public class Interaction : MonoBehaviour
{
    public static Interaction instance;
    public float distance = 2f;
    private void Awake() => instance = this;
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    private void Awake() => instance = this;
}

public static class Ascents { public static int currentAscent; }

public class SFX_Player : MonoBehaviour { public AudioMixerGroup defaultMixerGroup; }

public class StaticReferences : Zorro.Core.SingletonAsset<StaticReferences> { public AudioMixerGroup masterMixerGroup; }

/// <summary>Spracheinstellung des Spiels.</summary>
public class LocalizedText : MonoBehaviour
{
    public enum Language { English, French, German }
    public static Language CURRENT_LANGUAGE = Language.English;
}

/// <summary>Etwas, das man anvisieren und benutzen kann.</summary>
public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
}

/// <summary>Interaktion mit Haltezeit.</summary>
public interface IInteractibleConstant : IInteractible
{
    bool IsConstantlyInteractable(Character interactor);
    float GetInteractTime(Character interactor);
    void Interact_CastFinished(Character interactor);
    void CancelCast(Character interactor);
    void ReleaseInteract(Character interactor);
    bool holdOnFinish { get; }
}

namespace Peak.Afflictions
{
    /// <summary>Zeitlich begrenzter Effekt.</summary>
    public abstract class Affliction
    {
        public float totalTime;
        public override string ToString() => FormattableString.Invariant($"{GetType().Name}({totalTime:0.##} s)");
    }

    public class Affliction_InfiniteStamina : Affliction
    {
        public Affliction_InfiniteStamina(float totalTime) => this.totalTime = totalTime;
    }

    public class Affliction_AddBonusStamina : Affliction
    {
        public float staminaAmount;
        public Affliction_AddBonusStamina(float staminaAmount, float totalTime) { this.staminaAmount = staminaAmount; this.totalTime = totalTime; }
        public override string ToString() => FormattableString.Invariant($"{base.ToString()} +{staminaAmount:0.##}");
    }

    public class Affliction_HealAll : Affliction
    {
        public float maxHealing;
        public override string ToString() => FormattableString.Invariant($"{base.ToString()} max {maxHealing:0.###}");
    }
}

namespace Zorro.Core
{
    /// <summary>Einmaliges Asset, beim ersten Lesen erzeugt.</summary>
    public abstract class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>, new()
    {
        private static T _instance;
        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = new T();
                return _instance;
            }
        }
    }
}
