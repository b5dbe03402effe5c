// Stand-in for the game's stamina bar UI: the bar with one segment per status affliction, sized from
// the local character's status values (GUIManager holds the bar).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class StaminaBar : MonoBehaviour
{
    public BarAffliction[] afflictions;
    public float fullWidth = 300f;

    [MethodImpl(MethodImplOptions.NoInlining)] void Start() => ChangeBar();

    // Each segment shows the local character's value for its status; an empty one is hidden.
    public void ChangeBar()
    {
        Character c = Character.localCharacter;
        CharacterAfflictions status = c && c.refs != null ? c.refs.afflictions : null;
        foreach (BarAffliction a in afflictions ?? new BarAffliction[0])
        {
            if (!a) continue;
            a.size = status ? status.GetCurrentStatus(a.afflictionType) : 0f;
            a.width = a.size * fullWidth;
            if (a.rtf) a.rtf.sizeDelta = new Vector2(a.width, a.rtf.sizeDelta.y);
            a.gameObject.SetActive(a.size > 0f);
        }
    }
}

public class BarAffliction : MonoBehaviour
{
    public bool isPetrify;
    public CharacterAfflictions.STATUSTYPE afflictionType;
    public RectTransform rtf;
    public float size, width;
    public Image icon;
}
