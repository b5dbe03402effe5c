// Stand-in for the game's weather fog asset: the wind and fog values a biome's storm feeds to the
// wind shader, as the scene authors them.
using UnityEngine;

public class FogConfig : MonoBehaviour
{
    public float windSkyBrightnessValue, windTextureInfluence, windSphereScale, windFogDensity, WindFogTextureDensity, windMixInfluence;
    public Color windTint = Color.white;
    public Texture windTexture;
    public Vector2 windSpeed;
    public bool straightDown;
}
