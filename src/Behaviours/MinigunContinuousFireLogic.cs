/*
 * Turns a grabbed gun item into a hold-to-fire weapon run by a per-frame state machine. The client
 * holding the object reads the fire key and sends each change of that hold state to every peer by
 * RPC, so all peers run the same transitions and sounds, but only the master client or
 * singleplayer calls the gun's Shoot. Update advances the timers and takes at most one transition
 * per frame. OnStateEnter starts the wind clips and sets the two loop flags, which Update then
 * hands to the spin and shoot loops. Loop AudioSources are built lazily once the game's
 * AudioManager exists, and OnDisable stops all sound and resets to Idle.
 */
using Photon.Pun;
using UnityEngine;

namespace ZenviLor.TF2MinigunMod.Behaviours
{
    /// <summary>
    /// Logic for the Minigun. Behaves as a continuously firing gun:
    /// hold  ->  windup  ->  spin  ->  shoot continuously
    /// release  ->  windDown  ->  idle
    /// </summary>
    [RequireComponent(typeof(PhotonView))]
    public class MinigunContinuousFireLogic : MonoBehaviour
    {
        /// <summary>
        /// When the trigger is still held, Spinning lasts one frame: the next Update moves on to
        /// Shooting or ShootingEmpty, depending on the battery.
        /// </summary>
        public enum MinigunState
        {
            Idle,
            WindingUp,
            Spinning,
            Shooting,
            ShootingEmpty,
            WindingDown
        }

        // --- Timing (seconds) ---
        public float windUpDuration = 0.87f; //default
        /// <summary>
        /// Time spent in WindingDown before Idle. Pressing again during it goes back to WindingUp
        /// and restarts the full windUpDuration, because stateTimer resets on every transition.
        /// </summary>
        public float windDownDuration = 0.87f; //default
        /// <summary>
        /// Read with Input.GetKey only while this client holds the object and player input is not
        /// disabled.
        /// </summary>
        public KeyCode fireKey = KeyCode.E;

        [Header("Sounds (game Sound class)")]
        public Sound soundWindUp;
        public Sound soundWindDown;
        public Sound soundSpinLoop;
        public Sound soundShootLoop;
        public Sound soundEmptyClick;

        [Tooltip("Volume units per second. Loop volume is capped by the Sound's Volume.")]
        public float loopFadeIn = 6f;
        /// <summary>
        /// Both fade rates are passed to Sound.PlayLoop every frame, together with the loop flags.
        /// </summary>
        public float loopFadeOut = 6f;

        [Header("Debug")]
        public bool debugLogging = true;

        private ItemGun itemGun;
        private ItemBattery itemBattery;
        private bool loggedShootResult = false;

        /// <summary>
        /// Written by Update and OnDisable. Setting it from outside skips OnStateEnter, so the loop
        /// flags and wind clips would not follow.
        /// </summary>
        public MinigunState currentState = MinigunState.Idle;

        /// <summary>
        /// AudioSources returned by Sound.Play for the wind clips, kept so a quick reversal can
        /// stop the old clip before the other one starts.
        /// </summary>
        private AudioSource windUpHandle;
        private AudioSource windDownHandle;

        /// <summary>
        /// Desired loop states, set only in OnStateEnter and OnDisable and applied to the loops at
        /// the end of every Update.
        /// </summary>
        private bool spinLoopOn;
        private bool shootLoopOn;

        /// <summary>
        /// This client's last sent key state, compared each frame so an RPC goes out only on a
        /// change.
        /// </summary>
        private bool localTriggerHeld;
        /// <summary>
        /// Synced hold state set by the RPC; it is what the state machine reads on every peer,
        /// including the sender.
        /// </summary>
        private bool triggerHeld;
        private PhysGrabObject physGrabObject;
        private PhotonView photonView;

        /// <summary>
        /// Counts up from zero after each transition.
        /// </summary>
        private float stateTimer;
        /// <summary>
        /// Counts down every frame and gates shots and empty clicks. It keeps falling outside
        /// Shooting, so the first Shooting frame fires unless a cooldown is still running.
        /// </summary>
        private float shotTimer;
        /// <summary>
        /// Set as soon as AudioManager exists, so the loop sources and warnings are made at most
        /// once, whether or not clips are assigned.
        /// </summary>
        private bool loopSourcesDone;

        private void Awake()
        {
            itemGun = GetComponent<ItemGun>();
            itemBattery = GetComponent<ItemBattery>();
            physGrabObject = GetComponent<PhysGrabObject>();
            photonView = GetComponent<PhotonView>();

            // PhotonView is not checked here because RequireComponent guarantees it.
            if (!itemGun || !itemBattery || !physGrabObject)
            {
                Debug.LogError("[MinigunLogic] Missing ItemGun / ItemBattery / PhysGrabObject on prefab root. Disabling.");
                enabled = false;
                return;
            }

            // Returns early if AudioManager.instance is not set yet; Update retries the call every
            // frame.
            TryCreateLoopSources();
        }

        /// <summary>
        /// Each loop needs its own AudioSource here, set up like the game's AudioManager templates.
        /// Retried until AudioManager is ready.
        /// </summary>
        private void TryCreateLoopSources()
        {
            if (loopSourcesDone) return;
            if (AudioManager.instance == null) return;
            loopSourcesDone = true;

            EnsureLoopSource(soundSpinLoop, "MinigunLoop_Spin");
            EnsureLoopSource(soundShootLoop, "MinigunLoop_Shoot");

            WarnIfLoopBroken(soundSpinLoop, "spinLoop");
            WarnIfLoopBroken(soundShootLoop, "shootLoop");
        }

        /// <summary>
        /// Adds a child object with a looping AudioSource and assigns it to the Sound, but only
        /// when the Sound has clips and no Source yet; a Source that is already set is left as is.
        /// Mixer group, rolloff and distances are copied from the AudioManager template for the
        /// Sound's Type.
        /// </summary>
        private void EnsureLoopSource(Sound s, string objectName)
        {
            if (!HasClips(s) || s.Source) return;

            GameObject go = new GameObject(objectName);
            // With worldPositionStays false, the new object's local position stays zero, so the
            // loop plays from the gun and moves with it.
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = true;

            AudioSource template = TemplateFor(s.Type);
            if (template)
            {
                src.outputAudioMixerGroup = template.outputAudioMixerGroup;
                src.rolloffMode = template.rolloffMode;
                src.minDistance = template.minDistance;
                src.maxDistance = template.maxDistance;
                // A Custom rolloff keeps its curve separately, so the curve is copied as well.
                if (template.rolloffMode == AudioRolloffMode.Custom)
                {
                    src.SetCustomCurve(
                        AudioSourceCurveType.CustomRolloff,
                        template.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                }
            }
            else
            {
                // Fallback when no template is available
                src.rolloffMode = AudioRolloffMode.Linear;
                // Full volume within 3 units, fading linearly to silence at 25.
                src.minDistance = 3f;
                src.maxDistance = 25f;
            }

            s.Source = src;
        }

        /// <summary>
        /// Maps the Sound's AudioType to the matching AudioManager prefab, using AudioDefault for
        /// any unlisted type. It returns that prefab's AudioSource, or null if the prefab is
        /// missing. Callers reach it only after TryCreateLoopSources has seen a non-null
        /// AudioManager.instance.
        /// </summary>
        private static AudioSource TemplateFor(AudioManager.AudioType type)
        {
            AudioManager am = AudioManager.instance;
            GameObject go = am.AudioDefault;
            switch (type)
            {
                case AudioManager.AudioType.AudioHighFalloff: go = am.AudioHighFalloff; break;
                case AudioManager.AudioType.AudioFootstep: go = am.AudioFootstep; break;
                case AudioManager.AudioType.AudioMaterialImpact: go = am.AudioMaterialImpact; break;
                case AudioManager.AudioType.AudioCutscene: go = am.AudioCutscene; break;
                case AudioManager.AudioType.AudioAmbienceBreaker: go = am.AudioAmbienceBreaker; break;
                case AudioManager.AudioType.AudioLowFalloff: go = am.AudioLowFalloff; break;
                case AudioManager.AudioType.AudioGlobal: go = am.AudioGlobal; break;
                case AudioManager.AudioType.AudioHigherFalloff: go = am.AudioHigherFalloff; break;
                case AudioManager.AudioType.AudioAttack: go = am.AudioAttack; break;
                case AudioManager.AudioType.AudioPersistent: go = am.AudioPersistent; break;
            }
            return go ? go.GetComponent<AudioSource>() : null;
        }

        private static bool HasClips(Sound s)
        {
            return s != null && s.Sounds != null && s.Sounds.Length > 0;
        }

        /// <summary>
        /// Gates every PlayLoop call, so a loop without clips or a Source is never driven.
        /// </summary>
        private static bool LoopReady(Sound s)
        {
            return HasClips(s) && s.Source;
        }

        /// <summary>
        /// A null Sound also takes the no-clips branch. A Sound with both clips and a Source logs
        /// nothing.
        /// </summary>
        private static void WarnIfLoopBroken(Sound s, string label)
        {
            if (HasClips(s) && !s.Source)
            {
                Debug.LogWarning($"[MinigunLogic] Sound '{label}' has clips but no Source (AudioSource) assigned; the loop is skipped.");
            }
            else if (!HasClips(s))
            {
                Debug.LogWarning($"[MinigunLogic] Sound '{label}' has no clips; the loop is skipped.");
            }
        }

        private void Update()
        {
            // Trigger input (client side) + hold-state sync via RPC
            bool down = false;
            // For anyone not holding the object locally, down stays false.
            if (physGrabObject.grabbed && physGrabObject.grabbedLocal && PlayerController.instance.InputDisableTimer <= 0f)
            {
                down = Input.GetKey(fireKey);
            }
            // For example, a press on frame 10 and a release on frame 50 send two RPCs, not one
            // per frame.
            if (down != localTriggerHeld)
            {
                localTriggerHeld = down;
                BroadcastTrigger(down);
            }
            // Dropping the gun counts as a release on every peer, because grabbed is checked
            // locally and not sent over the network.
            bool triggerHeldEff = triggerHeld && physGrabObject.grabbed;

            float dt = Time.deltaTime;
            stateTimer += dt;
            shotTimer -= dt;

            MinigunState newState = currentState;

            // At most one transition per frame; the new state's own rules first run on the next
            // Update.
            switch (currentState)
            {
                case MinigunState.Idle:
                    if (triggerHeldEff)
                        newState = MinigunState.WindingUp;
                    break;

                // With the default 0.87 s, the trigger must stay held for 0.87 s of summed frame
                // time to reach Spinning. An earlier release goes to WindingDown.
                case MinigunState.WindingUp:
                    if (!triggerHeldEff)
                        newState = MinigunState.WindingDown;
                    else if (stateTimer >= windUpDuration)
                        newState = MinigunState.Spinning;
                    break;

                case MinigunState.Spinning:
                    if (!triggerHeldEff)
                        newState = MinigunState.WindingDown;
                    else
                        newState = IsEmpty() ? MinigunState.ShootingEmpty : MinigunState.Shooting;
                    break;

                // Non-master peers run this state only for its sounds.
                case MinigunState.Shooting:
                    if (!triggerHeldEff)
                    {
                        newState = MinigunState.WindingDown;
                    }
                    else if (IsEmpty())
                    {
                        newState = MinigunState.ShootingEmpty;
                    }
                    else if (shotTimer <= 0f && SemiFunc.IsMasterClientOrSingleplayer())
                    {
                        // Authority phase: only the master client (or singleplayer) shoots.
                        if (itemGun.Shoot())
                        {
                            // shotTimer is reset only when Shoot returns true, so a refused shot
                            // is tried again next frame. The 0.02 s floor means a shootCooldown of
                            // 0 still gives about 50 shots per second.
                            shotTimer = Mathf.Max(itemGun.shootCooldown, 0.02f);
                        }
                        if (!loggedShootResult)
                        {
                            loggedShootResult = true;
                        }
                    }
                    break;

                // Entering this state zeroes shotTimer, so the first click plays at once. If the
                // battery gains charge while the trigger is held, firing resumes without a new
                // wind-up.
                case MinigunState.ShootingEmpty:
                    if (!triggerHeldEff)
                    {
                        newState = MinigunState.WindingDown;
                    }
                    else if (!IsEmpty())
                    {
                        newState = MinigunState.Shooting;
                    }
                    else if (shotTimer <= 0f)
                    {
                        // Feedback only, purely local.
                        PlayOneShot(soundEmptyClick);
                        // For example, a shootCooldown of 0.1 repeats the click every 0.2 s, and
                        // 0.5 repeats it every 0.5 s.
                        shotTimer = Mathf.Max(itemGun.shootCooldown, 0.2f);
                    }
                    break;

                case MinigunState.WindingDown:
                    if (triggerHeldEff)
                    {
                        newState = MinigunState.WindingUp;
                    }
                    else if (stateTimer >= windDownDuration)
                    {
                        newState = MinigunState.Idle;
                    }
                    break;
            }

            // stateTimer resets only on a real change, so it always measures time since entering
            // the current state.
            if (newState != currentState)
            {
                currentState = newState;
                stateTimer = 0f;
                loggedShootResult = false;
                OnStateEnter(newState);
            }

            // Loop sources can get created after Awake (AudioManager not ready then)
            TryCreateLoopSources();

            // After the transition switch, so loops always match the latest state in the same frame.
            if (LoopReady(soundSpinLoop))
                soundSpinLoop.PlayLoop(spinLoopOn, loopFadeIn, loopFadeOut, 1f, 1f);
            // Both loops get PlayLoop every frame; the flag decides whether each one fades in or
            // out.
            if (LoopReady(soundShootLoop))
                soundShootLoop.PlayLoop(shootLoopOn, loopFadeIn, loopFadeOut, 1f, 1f);
        }

        private bool IsEmpty()
        {
            // Empty means the battery's integer level is zero or below.
            return itemBattery.batteryLifeInt <= 0;
        }

        // --- Hold-state sync (client -> everyone) ---

        private void BroadcastTrigger(bool held)
        {
            // RpcTarget.All includes the sender, so even the local triggerHeld changes only when
            // its own RPC runs. The call is skipped while ViewID is 0. Singleplayer sets the value
            // directly.
            if (SemiFunc.IsMultiplayer())
            {
                if (photonView.ViewID != 0)
                    photonView.RPC(nameof(SetTriggerHeldRPC), RpcTarget.All, held);
            }
            else
            {
                SetTriggerHeldRPC(held);
            }
        }

        /// <summary>
        /// PunRPC lets Photon invoke this by name on each peer.
        /// </summary>
        [PunRPC]
        private void SetTriggerHeldRPC(bool held)
        {
            triggerHeld = held;
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private void Dbg(string msg)
        {
            if (debugLogging)
                Debug.Log($"[MinigunLogic] {msg}");
        }

        private void OnStateEnter(MinigunState state)
        {
            switch (state)
            {
                case MinigunState.WindingUp:
                    // Stopping both wind clips first keeps the wind-up and wind-down sounds from
                    // overlapping when the trigger flips quickly.
                    StopHandle(ref windDownHandle);
                    StopHandle(ref windUpHandle);
                    windUpHandle = PlayOneShot(soundWindUp);
                    spinLoopOn = true;
                    shootLoopOn = false;
                    break;

                case MinigunState.Spinning:
                    // timed by windUpDuration, not bound to the windUp clip's length
                    spinLoopOn = true;
                    shootLoopOn = false;
                    break;

                case MinigunState.Shooting:
                    spinLoopOn = true;
                    shootLoopOn = true;
                    break;

                case MinigunState.ShootingEmpty:
                    spinLoopOn = true;
                    shootLoopOn = false;
                    shotTimer = 0f;
                    break;

                case MinigunState.WindingDown:
                    // The same stop-then-play order as for WindingUp, mirrored.
                    StopHandle(ref windUpHandle);
                    StopHandle(ref windDownHandle);
                    windDownHandle = PlayOneShot(soundWindDown);
                    spinLoopOn = false;
                    shootLoopOn = false;
                    break;

                case MinigunState.Idle:
                    spinLoopOn = false;
                    shootLoopOn = false;
                    break;
            }
        }

        /// <summary>
        /// Wrapper for Sound.Play() at this object's transform. </summary>
        private AudioSource PlayOneShot(Sound s)
        {
            if (!HasClips(s)) return null; // nothing assigned / clips cleared: stay silent
            return s.Play(transform);
        }

        /// <summary>
        /// Clears the reference even if the source has already stopped or been destroyed.
        /// </summary>
        private static void StopHandle(ref AudioSource handle)
        {
            if (handle) handle.Stop();
            handle = null;
        }

        /// <summary>
        /// Stops at once without a fade, because Update no longer runs after disable to fade the
        /// loops out.
        /// </summary>
        private static void StopLoopNow(Sound s)
        {
            if (s != null && s.Source && s.Source.isPlaying)
                s.Source.Stop();
        }

        /// <summary>
        /// If the key is still held when the component is re-enabled, localTriggerHeld being false
        /// makes the next Update see a change and broadcast it again.
        /// </summary>
        private void OnDisable()
        {
            StopHandle(ref windUpHandle);
            StopHandle(ref windDownHandle);
            StopLoopNow(soundSpinLoop);
            StopLoopNow(soundShootLoop);
            spinLoopOn = false;
            shootLoopOn = false;
            currentState = MinigunState.Idle;
            localTriggerHeld = false;
            triggerHeld = false;
        }
    }
}
