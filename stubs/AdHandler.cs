// Stand-in for the ad service, which is not rebuilt here: a full-screen ad is only announced on standard output.
using UnityEngine;

public class AdHandler : MonoBehaviour
{
    public void ShowFullAd()
    {
        System.Console.WriteLine("(a full-screen ad would show here)");
    }
}
