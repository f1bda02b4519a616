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

    /// <summary>
    /// Holds everything written to Console, including the audio stubs' play and stop lines and the
    /// log lines that Count searches.
    /// </summary>
    private readonly StringWriter output = new();
    /// <summary>
    /// Field initializers run before the constructor body, so this keeps the real console from
    /// before the redirect, for Dispose to restore.
    /// </summary>
    private readonly TextWriter console = Console.Out;

    public MinigunTests()
    {
        // Drops behaviours left by earlier tests, so their Update no longer runs and RPC, which
        // searches this list by ViewID, cannot reach their views; it also sets the clock back to
        // zero.
        PlayerLoop.Clear();
        Input.heldKeys.Clear();
        SemiFunc.multiplayer = SemiFunc.masterClient = false;
        // Tests that need loop sources create a manager themselves; LoopSources relies on there
        // being none at first.
        AudioManager.instance = null;
        // A fresh player with a zero InputDisableTimer; the dropped-copy test raises the timer to
        // block input.
        PlayerController.instance = new GameObject("Player").AddComponent<PlayerController>();
        Console.SetOut(output);
    }

    public void Dispose() => Console.SetOut(console);

    /// <summary>The Minigun item as its prefab is: fields set, then woken.</summary>
    private static MinigunContinuousFireLogic Minigun(int charge = 100, int viewId = 1, bool grabbedLocal = true)
    {
        GameObject go = new GameObject("Minigun");
        // While the object is inactive, AddComponent skips Awake, so the logic's Awake sees the
        // fields set below rather than their defaults.
        go.SetActive(false);
        go.AddComponent<ItemGun>().shootCooldown = 0.1f;
        go.AddComponent<ItemBattery>().batteryLifeInt = charge;
        PhysGrabObject grab = go.AddComponent<PhysGrabObject>();
        grab.grabbed = true;
        // False gives the copy of the gun that another client sees; two guns with the same viewId
        // stand for the two copies.
        grab.grabbedLocal = grabbedLocal;
        go.AddComponent<PhotonView>().ViewID = viewId;
        MinigunContinuousFireLogic minigun = go.AddComponent<MinigunContinuousFireLogic>();
        minigun.soundWindUp = SoundOf("windup");
        minigun.soundWindDown = SoundOf("winddown");
        minigun.soundSpinLoop = SoundOf("spin");
        minigun.soundShootLoop = SoundOf("shoot");
        minigun.soundEmptyClick = SoundOf("click");
        // Wakes each component in the order it was added.
        go.SetActive(true);
        return minigun;
    }

    private static Sound SoundOf(string clip) => new() { Sounds = new[] { new AudioClip(clip) } };

    private static void Run(float seconds)
    {
        // Rounds the frame count, e.g. 1 s / 0.0125 gives 80 frames even if the float division
        // lands just under 80.
        for (int i = 0; i < Math.Round(seconds / Step); i++) PlayerLoop.RunFrame(Step);
    }

    /// <summary>Runs frames until the state is reached; returns the seconds that took.</summary>
    private static float RunUntil(MinigunContinuousFireLogic minigun, State state)
    {
        float start = Time.time;
        // Stops after 400 frames (5 s) so a state that is never reached fails the assert instead
        // of looping forever.
        for (int i = 0; i < 400 && minigun.currentState != state; i++) PlayerLoop.RunFrame(Step);
        Assert.Equal(state, minigun.currentState);
        return Time.time - start;
    }

    /// <summary>
    /// Counts matching lines, not occurrences; each audio Play or Stop prints one line.
    /// </summary>
    private int Count(string text) => output.ToString().Split('\n').Count(line => line.Contains(text));

    [Fact]
    public void Plugin_PatchesAndLogsShootLogicAndMisfire()
    {
        new GameObject("BepInEx_Manager").AddComponent<TF2MinigunPlugin>();

        // Exactly one line each means each method is patched once.
        Assert.Equal(1, Count("Patched: ItemGun.ShootLogic"));
        Assert.Equal(1, Count("Patched: ItemGun.Misfire"));
    }

    [Fact]
    public void Gates_StopClickAndMisfireOnlyOnTheMinigun()
    {
        new GameObject("BepInEx_Manager").AddComponent<TF2MinigunPlugin>();
        ItemGun minigun = Minigun().GetComponent<ItemGun>();
        ItemGun plain = new GameObject("PlainGun").AddComponent<ItemGun>();
        plain.gameObject.AddComponent<ItemBattery>().batteryLifeInt = 10;

        // Each call fires through Shoot, so the plain gun with 10 charge should fire 2 shots; the
        // Minigun, with charge 100, should fire none.
        foreach (ItemGun gun in new[] { minigun, plain })
        {
            gun.ShootLogic();
            gun.Misfire();
        }

        Assert.Equal(0, minigun.shotsFired);
        Assert.Equal(2, plain.shotsFired);
    }

    [Fact]
    public void HeldKey_WindsUpSpinsShootsAtTheCooldown_ReleaseWindsDown()
    {
        MinigunContinuousFireLogic minigun = Minigun();
        Input.heldKeys.Add(KeyCode.E);

        PlayerLoop.RunFrame(Step);
        Assert.Equal(State.WindingUp, minigun.currentState);
        // The state is checked once per frame, so the measured wind-up can exceed windUpDuration
        // by up to one step.
        Assert.InRange(RunUntil(minigun, State.Spinning), minigun.windUpDuration, minigun.windUpDuration + Step);
        PlayerLoop.RunFrame(Step);
        Assert.Equal(State.Shooting, minigun.currentState);
        // 80 frames at a 0.1 s cooldown should give exactly 10 shots.
        Run(1f);
        Assert.Equal(10, minigun.GetComponent<ItemGun>().shotsFired);

        Input.heldKeys.Clear();
        PlayerLoop.RunFrame(Step);
        Assert.Equal(State.WindingDown, minigun.currentState);
        Assert.InRange(RunUntil(minigun, State.Idle), minigun.windDownDuration, minigun.windDownDuration + Step);
    }

    [Fact]
    public void PressWhileWindingDown_RestartsTheFullWindUp()
    {
        MinigunContinuousFireLogic minigun = Minigun();
        Input.heldKeys.Add(KeyCode.E);
        RunUntil(minigun, State.Spinning);
        Input.heldKeys.Clear();
        // Half a second after release the gun is still winding down, which the next assert
        // expects.
        Run(0.5f);
        Assert.Equal(State.WindingDown, minigun.currentState);

        Input.heldKeys.Add(KeyCode.E);
        // A press while winding down goes back to WindingUp and needs the whole windUpDuration
        // again, not just the time already spun down.
        PlayerLoop.RunFrame(Step);
        Assert.Equal(State.WindingUp, minigun.currentState);
        Assert.InRange(RunUntil(minigun, State.Spinning), minigun.windUpDuration, minigun.windUpDuration + Step);
    }

    [Fact]
    public void DroppedCopyWindsDownThoughTheTriggerIsHeld_AndDisabledInputDropsTheKey()
    {
        // Master client in multiplayer, so shots are fired here.
        SemiFunc.multiplayer = SemiFunc.masterClient = true;
        MinigunContinuousFireLogic holder = Minigun(viewId: 7);
        MinigunContinuousFireLogic copy = Minigun(viewId: 7, grabbedLocal: false);
        Input.heldKeys.Add(KeyCode.E);
        // Only the holder reads the key; the copy reaching Shooting shows that the trigger reached
        // it by RPC.
        RunUntil(copy, State.Shooting);

        // Losing the grab makes only that copy wind down; the holder keeps shooting.
        copy.GetComponent<PhysGrabObject>().grabbed = false;
        PlayerLoop.RunFrame(Step);
        Assert.Equal((State.Shooting, State.WindingDown), (holder.currentState, copy.currentState));

        // A nonzero timer makes the holder act as if the key was released, though E is still in
        // heldKeys.
        PlayerController.instance.InputDisableTimer = 1f;
        PlayerLoop.RunFrame(Step);
        Assert.Equal(State.WindingDown, holder.currentState);
    }

    [Fact]
    public void EmptyBattery_ClicksAtOnceAndEveryFifthOfASecond_ShootsAgainWhenCharged()
    {
        MinigunContinuousFireLogic minigun = Minigun(charge: 1);
        Input.heldKeys.Add(KeyCode.E);
        // With charge 1, one shot empties the battery.
        RunUntil(minigun, State.ShootingEmpty);
        Assert.Equal(1, minigun.GetComponent<ItemGun>().shotsFired);

        // The first click plays on the first empty frame.
        PlayerLoop.RunFrame(Step);
        Assert.Equal(1, Count("plays click"));
        float first = Time.time;
        // The second click is expected 0.2 s later (16 frames), within half a step.
        for (int i = 0; i < 100 && Count("plays click") < 2; i++) PlayerLoop.RunFrame(Step);
        Assert.InRange(Time.time - first, 0.2f - Step / 2, 0.2f + Step / 2);

        // Recharging the battery should go straight back to Shooting on the next frame.
        minigun.GetComponent<ItemBattery>().batteryLifeInt = 5;
        PlayerLoop.RunFrame(Step);
        Assert.Equal(State.Shooting, minigun.currentState);
    }

    [Fact]
    public void LoopSources_WaitForTheAudioManager_ThenCopyItsTemplate()
    {
        MinigunContinuousFireLogic minigun = Minigun();
        minigun.soundSpinLoop.Type = AudioManager.AudioType.AudioAttack;
        // An empty clip list should give this sound no source and one warning.
        minigun.soundShootLoop.Sounds = new AudioClip[0];
        PlayerLoop.RunFrame(Step);
        // Without an AudioManager, the loop sources are not made yet.
        Assert.Null(minigun.soundSpinLoop.Source);

        AudioManager audioManager = new GameObject("AudioManager").AddComponent<AudioManager>();
        audioManager.AudioAttack = new GameObject("AudioAttack");
        AudioSource template = audioManager.AudioAttack.AddComponent<AudioSource>();
        template.outputAudioMixerGroup = new AudioMixerGroup();
        template.rolloffMode = AudioRolloffMode.Custom;
        template.minDistance = 2f;
        template.maxDistance = 40f;
        template.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve());
        AudioManager.instance = audioManager;
        // The next frame makes the sources from the template of the sound's Type.
        PlayerLoop.RunFrame(Step);

        AudioSource spin = minigun.soundSpinLoop.Source;
        Assert.Same(minigun.transform, spin.transform.parent);
        Assert.True(spin.loop);
        Assert.Same(template.outputAudioMixerGroup, spin.outputAudioMixerGroup);
        Assert.Equal((AudioRolloffMode.Custom, 2f, 40f), (spin.rolloffMode, spin.minDistance, spin.maxDistance));
        // The same curve instance as the template's, not a copy.
        Assert.Same(template.GetCustomCurve(AudioSourceCurveType.CustomRolloff), spin.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        Assert.Null(minigun.soundShootLoop.Source);
        // Exactly one warning line over both frames.
        Assert.Equal(1, Count("Sound 'shootLoop' has no clips"));
    }

    [Fact]
    public void LoopsFollowTheState_AndWindOneShotsStopEachOther()
    {
        // A manager whose template objects are all null, so the sources are made at once in Awake.
        AudioManager.instance = new GameObject("AudioManager").AddComponent<AudioManager>();
        MinigunContinuousFireLogic minigun = Minigun();
        AudioSource spin = minigun.soundSpinLoop.Source;
        AudioSource shoot = minigun.soundShootLoop.Source;
        // With no template for the type, these values are expected instead: Linear rolloff from 3
        // to 25.
        Assert.Equal((AudioRolloffMode.Linear, 3f, 25f), (spin.rolloffMode, spin.minDistance, spin.maxDistance));

        Input.heldKeys.Add(KeyCode.E);
        PlayerLoop.RunFrame(Step);
        Assert.Equal(1, Count("plays windup"));
        // The spin loop starts on the first wind-up frame; the shoot loop waits for Shooting.
        Assert.Equal((true, false), (spin.isPlaying, shoot.isPlaying));
        RunUntil(minigun, State.Shooting);
        Assert.True(shoot.isPlaying);

        Input.heldKeys.Clear();
        PlayerLoop.RunFrame(Step);
        // Release stops the wind-up one-shot and plays the wind-down.
        Assert.Equal((1, 1), (Count("stops windup"), Count("plays winddown")));
        Run(0.5f);
        // By then both loops have faded out and stopped.
        Assert.Equal((false, false), (spin.isPlaying, shoot.isPlaying));

        Input.heldKeys.Add(KeyCode.E);
        PlayerLoop.RunFrame(Step);
        // A new press stops the wind-down one-shot and plays the wind-up again.
        Assert.Equal((1, 2), (Count("stops winddown"), Count("plays windup")));
    }

    [Fact]
    public void Multiplayer_TriggerGoesOutByRpc_OnlyTheMasterFires_ViewIdZeroSendsNothing()
    {
        // Multiplayer but not the master client, so neither copy should fire.
        SemiFunc.multiplayer = true;
        MinigunContinuousFireLogic holder = Minigun(viewId: 7);
        MinigunContinuousFireLogic copy = Minigun(viewId: 7, grabbedLocal: false);
        MinigunContinuousFireLogic unsynced = Minigun(viewId: 0);
        Input.heldKeys.Add(KeyCode.E);

        RunUntil(copy, State.Shooting);
        Run(0.5f);
        Assert.Equal((State.Shooting, State.Shooting), (holder.currentState, copy.currentState));
        // Both copies reach Shooting, yet neither takes a shot.
        Assert.Equal(0, holder.GetComponent<ItemGun>().shotsFired + copy.GetComponent<ItemGun>().shotsFired);
        // The gun with ViewID 0 stays Idle though it is held and the key is down.
        Assert.Equal(State.Idle, unsynced.currentState);
    }

    [Fact]
    public void MissingPart_LogsErrorAndDisables()
    {
        // Each case leaves out one of these three parts.
        Func<GameObject, Component>[] parts =
        {
            go => go.AddComponent<ItemGun>(),
            go => go.AddComponent<ItemBattery>(),
            go => go.AddComponent<PhysGrabObject>()
        };
        for (int missing = 0; missing < parts.Length; missing++)
        {
            GameObject go = new GameObject("Minigun");
            for (int i = 0; i < parts.Length; i++)
            {
                if (i != missing) parts[i](go);
            }
            go.AddComponent<PhotonView>();
            // The object is active, so Awake runs inside AddComponent and disables the logic at
            // once.
            Assert.False(go.AddComponent<MinigunContinuousFireLogic>().enabled);
            // One more error line for each case.
            Assert.Equal(missing + 1, Count("Missing ItemGun / ItemBattery / PhysGrabObject"));
        }
    }

    [Fact]
    public void DisablingAShootingGun_StopsItsSoundsAtOnce_AndForgetsTheTrigger()
    {
        AudioManager.instance = new GameObject("AudioManager").AddComponent<AudioManager>();
        MinigunContinuousFireLogic minigun = Minigun();
        Input.heldKeys.Add(KeyCode.E);
        RunUntil(minigun, State.Shooting);

        // Disabling runs OnDisable: the state goes to Idle at once and both loops stop without
        // fading.
        minigun.enabled = false;
        Assert.Equal(State.Idle, minigun.currentState);
        Assert.Equal((false, false), (minigun.soundSpinLoop.Source.isPlaying, minigun.soundShootLoop.Source.isPlaying));
        Assert.Equal(1, Count("stops windup"));

        Input.heldKeys.Clear();
        // The key is already released, so after re-enabling the gun should stay Idle and not
        // resume the old trigger.
        minigun.enabled = true;
        Run(0.5f);
        Assert.Equal(State.Idle, minigun.currentState);
    }
}
