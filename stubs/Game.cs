// Stand-in for the game's own classes that the mod uses (the game's assembly can't be had here): the gun,
// its battery, grabbing, the player, the network state, the audio templates and the Sound class.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemGun : MonoBehaviour
{
    public float shootCooldown;

    /// <summary>Shots fired so far, for the host to read.</summary>
    public int shotsFired;

    /// <summary>Fires one shot while the battery has charge.</summary>
    public bool Shoot()
    {
        ItemBattery battery = GetComponent<ItemBattery>();
        if (!battery || battery.batteryLifeInt <= 0) return false;
        battery.batteryLifeInt--;
        shotsFired++;
        return true;
    }

    /// <summary>The game's click-to-fire path.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootLogic() => Shoot();

    /// <summary>The game's fire-on-impact path.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Misfire() => Shoot();
}

public class ItemBattery : MonoBehaviour
{
    public int batteryLifeInt;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public bool grabbedLocal;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public float InputDisableTimer;
}

public static class SemiFunc
{
    /// <summary>The network state, set by the host; singleplayer by default.</summary>
    public static bool multiplayer;
    public static bool masterClient;

    public static bool IsMultiplayer() => multiplayer;

    public static bool IsMasterClientOrSingleplayer() => !multiplayer || masterClient;
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType
    {
        AudioDefault,
        AudioHighFalloff,
        AudioFootstep,
        AudioMaterialImpact,
        AudioCutscene,
        AudioAmbienceBreaker,
        AudioLowFalloff,
        AudioGlobal,
        AudioHigherFalloff,
        AudioAttack,
        AudioPersistent
    }

    public static AudioManager instance;

    // Template objects, each holding the AudioSource set up for its AudioType.
    public GameObject AudioDefault;
    public GameObject AudioHighFalloff;
    public GameObject AudioFootstep;
    public GameObject AudioMaterialImpact;
    public GameObject AudioCutscene;
    public GameObject AudioAmbienceBreaker;
    public GameObject AudioLowFalloff;
    public GameObject AudioGlobal;
    public GameObject AudioHigherFalloff;
    public GameObject AudioAttack;
    public GameObject AudioPersistent;
}

[Serializable]
public class Sound
{
    private static readonly System.Random random = new();

    public AudioClip[] Sounds;
    public AudioSource Source;
    public AudioManager.AudioType Type;

    /// <summary>Plays one of the clips on a new AudioSource at the given transform.</summary>
    public AudioSource Play(Transform at)
    {
        GameObject go = new GameObject("Sound");
        go.transform.SetParent(at, false);
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = RandomClip();
        source.Play();
        return source;
    }

    /// <summary>Called every frame: fades Source in up to full volume while playing, out and to a stop while not.</summary>
    public void PlayLoop(bool playing, float fadeIn, float fadeOut, float pitchMultiplier, float volumeMultiplier)
    {
        if (playing)
        {
            if (!Source.isPlaying)
            {
                Source.volume = 0f;
                Source.clip = RandomClip();
                Source.Play();
            }
            Source.volume = Math.Min(1f, Source.volume + fadeIn * Time.deltaTime);
        }
        else if (Source.isPlaying)
        {
            Source.volume -= fadeOut * Time.deltaTime;
            if (Source.volume <= 0f)
            {
                Source.volume = 0f;
                Source.Stop();
            }
        }
    }

    private AudioClip RandomClip() => Sounds[random.Next(Sounds.Length)];
}
