// The host's part, as BepInEx and the game would do it: loads the plug-in, builds the Minigun item as its
// prefab is built, clicks and knocks a plain gun and the Minigun, then holds the fire key and runs frames.
// Usage: dotnet run --project example -- [holdSeconds] [charge]
using System;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using ZenviLor.TF2MinigunMod;
using ZenviLor.TF2MinigunMod.Behaviours;

float holdSeconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 2.5f;
int charge = args.Length > 1 ? int.Parse(args[1]) : 10;
const float step = 0.0125f;

new GameObject("BepInEx_Manager").AddComponent<TF2MinigunPlugin>();

PlayerController.instance = new GameObject("Player").AddComponent<PlayerController>();
AudioManager audioManager = new GameObject("AudioManager").AddComponent<AudioManager>();
audioManager.AudioDefault = new GameObject("AudioDefault");
AudioSource template = audioManager.AudioDefault.AddComponent<AudioSource>();
template.rolloffMode = AudioRolloffMode.Logarithmic;
template.minDistance = 2f;
template.maxDistance = 30f;
AudioManager.instance = audioManager;

// The Minigun item: its fields are set while it is inactive, so its Awake sees them as a prefab's would.
GameObject minigunObject = new GameObject("Minigun");
minigunObject.SetActive(false);
ItemGun minigunGun = minigunObject.AddComponent<ItemGun>();
minigunGun.shootCooldown = 0.1f;
ItemBattery battery = minigunObject.AddComponent<ItemBattery>();
battery.batteryLifeInt = charge;
PhysGrabObject grab = minigunObject.AddComponent<PhysGrabObject>();
grab.grabbed = grab.grabbedLocal = true;
minigunObject.AddComponent<PhotonView>().ViewID = 1001;
MinigunContinuousFireLogic minigun = minigunObject.AddComponent<MinigunContinuousFireLogic>();
minigun.soundWindUp = SoundOf("windup");
minigun.soundWindDown = SoundOf("winddown");
minigun.soundSpinLoop = SoundOf("spin");
minigun.soundShootLoop = SoundOf("shoot");
minigun.soundEmptyClick = SoundOf("click");
minigunObject.SetActive(true);

ItemGun plainGun = new GameObject("PlainGun").AddComponent<ItemGun>();
plainGun.gameObject.AddComponent<ItemBattery>().batteryLifeInt = 10;
foreach (ItemGun gun in new[] { plainGun, minigunGun })
{
    gun.ShootLogic();
    gun.Misfire();
    Console.WriteLine($"{gun.gameObject.name}: click and misfire fired {gun.shotsFired} shot(s)");
}

Console.WriteLine($"Holding {minigun.fireKey} for {holdSeconds:F2}s with charge {charge}");
Input.heldKeys.Add(minigun.fireKey);
MinigunContinuousFireLogic.MinigunState state = minigun.currentState;
int shots = 0;
while (Input.GetKey(minigun.fireKey) || state != MinigunContinuousFireLogic.MinigunState.Idle)
{
    PlayerLoop.RunFrame(step);
    if (minigunGun.shotsFired != shots)
    {
        shots = minigunGun.shotsFired;
        Console.WriteLine($"{Time.time:F3}s shot {shots}");
    }
    if (minigun.currentState != state)
    {
        state = minigun.currentState;
        Console.WriteLine($"{Time.time:F3}s {state}");
    }
    if (Time.time >= holdSeconds && Input.heldKeys.Remove(minigun.fireKey))
    {
        Console.WriteLine($"{Time.time:F3}s released");
    }
}
Console.WriteLine($"Minigun fired {minigunGun.shotsFired} shot(s); charge left {battery.batteryLifeInt}");

static Sound SoundOf(string clip) => new Sound { Sounds = new[] { new AudioClip(clip) } };
