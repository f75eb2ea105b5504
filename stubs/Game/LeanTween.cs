// Stand-in for the tween library the game ships in its assembly (Assembly-CSharp, global namespace): the stand-in game starts no tweens, so cancel finds none to stop.
using UnityEngine;

public static class LeanTween
{
    public static void cancel(GameObject gameObject) { }
}
