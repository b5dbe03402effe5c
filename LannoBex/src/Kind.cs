/*
 * Declares the food effect values and the six custom item kinds, numbered from 1.
 */
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LannoBex;

public struct FoodEffect { public float hunger, extraStamina, poison, electrical, clearHeat, eyeSeconds, immunitySeconds; }
public enum Kind { Milk = 1, StormOrb, StormFruit, ColdlightLantern, Owlberry, Takoyaki }
