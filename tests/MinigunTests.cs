using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using ZenviLor.TF2MinigunMod;
using ZenviLor.TF2MinigunMod.Behaviours;
using State = ZenviLor.TF2MinigunMod.Behaviours.MinigunContinuousFireLogic.MinigunState;

// The stand-ins hold static state (the frame's behaviours, the keys, the network state).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MinigunTests : IDisposable
{
    // 80 frames a second: 0.1 s and 0.2 s are whole numbers of frames.
    private const float Step = 0.0125f;

    private readonly StringWriter output = new();
    private readonly TextWriter console = Console.Out;

    public MinigunTests()
    {
        PlayerLoop.Clear();
        Input.heldKeys.Clear();
        SemiFunc.multiplayer = SemiFunc.masterClient = false;
        AudioManager.instance = null;
        PlayerController.instance = new GameObject("Player").AddComponent<PlayerController>();
        Console.SetOut(output);
    }

    public void Dispose() => Console.SetOut(console);

    /// <summary>The Minigun item as its prefab is: fields set, then woken.</summary>
    private static MinigunContinuousFireLogic Minigun(int charge = 100, int viewId = 1, bool grabbedLocal = true)
    {
        GameObject go = new GameObject("Minigun");
        go.SetActive(false);
        go.AddComponent<ItemGun>().shootCooldown = 0.1f;
        go.AddComponent<ItemBattery>().batteryLifeInt = charge;
        PhysGrabObject grab = go.AddComponent<PhysGrabObject>();
        grab.grabbed = true;
        grab.grabbedLocal = grabbedLocal;
        go.AddComponent<PhotonView>().ViewID = viewId;
        MinigunContinuousFireLogic minigun = go.AddComponent<MinigunContinuousFireLogic>();
        minigun.soundWindUp = SoundOf("windup");
        minigun.soundWindDown = SoundOf("winddown");
        minigun.soundSpinLoop = SoundOf("spin");
        minigun.soundShootLoop = SoundOf("shoot");
        minigun.soundEmptyClick = SoundOf("click");
        go.SetActive(true);
        return minigun;
    }

    private static Sound SoundOf(string clip) => new() { Sounds = new[] { new AudioClip(clip) } };

    private static void Run(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds / Step); i++) PlayerLoop.RunFrame(Step);
    }

    /// <summary>Runs frames until the state is reached; returns the seconds that took.</summary>
    private static float RunUntil(MinigunContinuousFireLogic minigun, State state)
    {
        float start = Time.time;
        for (int i = 0; i < 400 && minigun.currentState != state; i++) PlayerLoop.RunFrame(Step);
        Assert.Equal(state, minigun.currentState);
        return Time.time - start;
    }

    private int Count(string text) => output.ToString().Split('\n').Count(line => line.Contains(text));

    [Fact]
    public void Plugin_PatchesAndLogsShootLogicAndMisfire()
    {
        new GameObject("BepInEx_Manager").AddComponent<TF2MinigunPlugin>();

        Assert.Equal(1, Count("Patched: ItemGun.ShootLogic"));
        Assert.Equal(1, Count("Patched: ItemGun.Misfire"));
    }
}
