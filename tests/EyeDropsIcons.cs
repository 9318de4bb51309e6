/*
 * Returns a blank test sprite named "coin:", the art's name, a colon, then the fam types joined by
 * commas.
 */
using System.Collections.Generic;
using Fams;
using UnityEngine;

namespace LwfEyeDrops;

public static class CoinTossIcon
{
    public static Sprite Make(Sprite art, List<EditIfFamAdd.FamType> fams) => LwfEconomy.Tests.Game.Art("coin:" + art.name + ":" + string.Join(",", fams));
}
