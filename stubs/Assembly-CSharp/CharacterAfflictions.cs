// Stand-in for the game's status afflictions of a character: one value per status type, their sum
// (which caps stamina) and the text print of the stamina bar's segments.
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Hot, Drowsy, Curse, Weight, Thorns, Dizzy, Wet, Tired, Burn, Sting, Fear }
    public Character character;
    public float[] currentStatuses = new float[15];

    void Awake() { character = GetComponentInParent<Character>(); if (character && character.refs != null) character.refs.afflictions = this; }

    public float statusSum { [MethodImpl(MethodImplOptions.NoInlining)] get => currentStatuses.Sum(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];
    // Refused when there is nothing to add, the character is dead or the status is already full.
    public bool AddStatus(STATUSTYPE type, float amount)
    {
        if (amount <= 0f || character && character.data && character.data.dead || currentStatuses[(int)type] >= 1f) return false;
        currentStatuses[(int)type] = Mathf.Min(1f, currentStatuses[(int)type] + amount);
        if (character) character.ClampStamina();
        return true;
    }

    // Each segment of the stamina bar as its status value in '#' marks over width, optionally named.
    [MethodImpl(MethodImplOptions.NoInlining)] public string PrettyPrintStaminaBar(float[] statuses, int width, bool names)
    {
        StaminaBar bar = GUIManager.instance ? GUIManager.instance.bar : null;
        if (!bar || bar.afflictions == null) return "";
        StringBuilder text = new StringBuilder();
        foreach (BarAffliction a in bar.afflictions)
        {
            if (!a) continue;
            if (names) text.Append(a.afflictionType).Append(' ');
            text.Append('#', Mathf.RoundToInt(Mathf.Clamp01(statuses[(int)a.afflictionType]) * width)).Append('|');
        }
        return text.ToString();
    }

    void SubtractStatus(STATUSTYPE type, float amount, bool fromRpc, bool decreasedNaturally) => currentStatuses[(int)type] = Mathf.Max(0f, currentStatuses[(int)type] - amount);
}
