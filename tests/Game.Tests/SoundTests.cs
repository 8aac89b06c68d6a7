using System.Collections.Generic;
using BlackTheFall;
using StandIn;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace Game.Tests
{
    public class SoundTests
    {
        /// <summary>
        /// These statics are reassigned by each World call; sharing them is workable only because
        /// the assembly turns off test parallelization.
        /// </summary>
        static AudioMixer _mixer;
        static AudioSource _ambience1, _ambience2;

        // The game object carries the managers; the ambience sources' volume is the full level.
        static SoundManager World()
        {
            TestWorld.Reset();
            // The stored preference of 0.3 is what the focus test expects AudioListener.volume to
            // hold after focus returns.
            PlayerPrefs.SetFloat("SoundVolume", 0.3f);
            var game = new GameObject("GameManager");
            // The object stays inactive while components are added and wired, and activation comes
            // only after the mixer and sources are set. GameManager is disabled because its own
            // update needs a player.
            game.SetActive(false);
            game.AddComponent<GameManager>().enabled = false;
            var sound = game.AddComponent<SoundManager>();
            sound.audioMixer = _mixer = new AudioMixer();
            sound.envAudioSource1 = _ambience1 = new GameObject("Ambience1").AddComponent<AudioSource>();
            sound.envAudioSource2 = _ambience2 = new GameObject("Ambience2").AddComponent<AudioSource>();
            // 0.8 is the full level that the ambience fades aim at and that the tests compare
            // against.
            _ambience1.volume = _ambience2.volume = 0.8f;
            game.SetActive(true);
            return sound;
        }

        static AudioClip Clip(string name, float seconds = 10f)
        {
            // The sample count is rate times length at 44100 Hz mono, so a 0.3 s clip has 13230
            // samples and a 10 s clip has 441000.
            return AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);
        }

        static GameObject SoundZone(string snapshot, AudioClip clip)
        {
            var zone = new GameObject(snapshot);
            var trigger = zone.AddComponent<SoundZoneTrigger>();
            trigger.snapshot = _mixer.FindSnapshot(snapshot);
            trigger.envAudioClip = clip;
            // One-second fades both ways let the cross-fade test catch a fade midway after 30
            // steps.
            trigger.envAudioFadeIn = trigger.envAudioFadeOut = 1f;
            return zone;
        }

        [Fact]
        public void SoundZonesSwitchSnapshotsAndCrossFadeTheirAmbience()
        {
            SoundManager sound = World();
            Collider agent = TestWorld.PlayerTrigger();
            AudioClip wind = Clip("wind"), drip = Clip("drip");
            GameObject cave = SoundZone("Cave", wind), well = SoundZone("Well", drip);

            Host.Send(cave, "OnTriggerEnter", agent);
            // After 30 steps the fade-in must be part-way, between 0.3 and 0.5 of the 0.8 target.
            // After 40 more steps it must have reached 0.8.
            Host.Step(30);
            Assert.Same(_mixer.FindSnapshot("Cave"), sound.CurrentMixerSnapshot);
            Assert.Same(wind, _ambience1.clip);
            Assert.True(_ambience1.isPlaying);
            Assert.InRange(_ambience1.volume, 0.3f, 0.5f);
            Host.Step(40);
            Assert.Equal(0.8f, _ambience1.volume);

            // The second zone's ambience goes to the other source, and the first source must end
            // cleared and stopped, so the two sources take turns.
            Host.Send(well, "OnTriggerEnter", agent);
            Host.Step(70);
            Assert.Same(_mixer.FindSnapshot("Well"), sound.CurrentMixerSnapshot);
            Assert.Same(drip, _ambience2.clip);
            Assert.Equal(0.8f, _ambience2.volume);
            Assert.Null(_ambience1.clip);
            Assert.False(_ambience1.isPlaying);

            // Leaving the inner zone brings back the outer zone's clip, again on source 1, with
            // source 2 cleared.
            Host.Send(well, "OnTriggerExit", agent);
            Host.Step(70);
            Assert.Same(wind, _ambience1.clip);
            Assert.Equal(0.8f, _ambience1.volume);
            Assert.Null(_ambience2.clip);

            // A zone without a fade-in starts its ambience at full volume at once.
            AudioClip hum = Clip("hum");
            // This zone reuses the Cave snapshot with a new clip. With a zero fade-in a single
            // step must leave it on the free source 2 at full volume.
            GameObject hall = SoundZone("Cave", hum);
            hall.GetComponent<SoundZoneTrigger>().envAudioFadeIn = 0f;
            Host.Send(hall, "OnTriggerEnter", agent);
            Host.Step();
            Assert.Same(hum, _ambience2.clip);
            Assert.True(_ambience2.isPlaying);
            Assert.Equal(0.8f, _ambience2.volume);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void PauseHoldsOneShotsAndFocusLossSilencesTheMixer()
        {
            SoundManager sound = World();
            Host.Step();
            var voice = new GameObject("Voice").AddComponent<AudioSource>();
            voice.clip = Clip("line");
            voice.Play();
            var hum = new GameObject("Hum").AddComponent<AudioSource>();
            hum.clip = Clip("hum");
            hum.loop = true;
            hum.Play();

            // Pausing must stop the one-shot voice but leave the looping hum playing; unpausing
            // must resume the voice.
            GameManager.Instance.IsPaused = true;
            Assert.False(voice.isPlaying);
            Assert.True(hum.isPlaying);
            GameManager.Instance.IsPaused = false;
            Assert.True(voice.isPlaying);

            // A zero-time switch to Cave gives the focus round trip a known snapshot to return to
            // after NoSound.
            sound.SetMixerSnapshot(_mixer.FindSnapshot("Cave"), 0f);
            Host.Send(sound.gameObject, "OnApplicationFocus", false);
            Assert.Same(_mixer.FindSnapshot("NoSound"), sound.CurrentMixerSnapshot);
            Host.Send(sound.gameObject, "OnApplicationFocus", true);
            Assert.Same(_mixer.FindSnapshot("Cave"), sound.CurrentMixerSnapshot);
            Assert.Equal(0.3f, AudioListener.volume);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void FootstepsPlayTheSetOfTheSurfaceUnderfoot()
        {
            SoundManager sound = World();
            SurfaceSoundsSet metal = sound.AddNewSurfaceSet("Black", "metal");
            // An empty effect name means the metal set plays no ground particles; the dust case
            // later sets one.
            metal.groundFxName = "";
            for (int i = 0; i < metal.walkStepSounds.Length; i++)
                metal.walkStepSounds[i] = Clip("step" + i, 0.3f);
            // The set was edited after being added, so the manager's lookup is rebuilt before any
            // step asks for it.
            sound._UpdateDictionary();
            var metalFloor = new GameObject("Floor-metal").AddComponent<BoxCollider>();
            metalFloor.size = new Vector3(4f, 1f, 4f);
            metalFloor.center = new Vector3(0f, -0.5f, 0f);
            // The two floors occupy the same spot and only one is enabled at a time, so toggling
            // them changes the surface underfoot without moving the body.
            var grassFloor = new GameObject("Floor-grass").AddComponent<BoxCollider>();
            grassFloor.size = new Vector3(4f, 1f, 4f);
            grassFloor.center = new Vector3(0f, -0.5f, 0f);
            grassFloor.enabled = false;

            var body = new GameObject("Black");
            body.SetActive(false);
            var controller = body.AddComponent<BlackController>();
            controller.animator = body.AddComponent<Animator>();
            controller.charCapsule = body.AddComponent<CapsuleCollider>();
            body.AddComponent<Rigidbody>();
            var rig = new GameObject("Sounds");
            rig.transform.SetParent(body.transform);
            var sounds = rig.AddComponent<CharacterSounds>();
            sounds.soundSet = "Black";
            sounds.charEventSounds = new List<CharEventSound>();
            sounds.footstepsAudioSource = sounds.gameObject.AddComponent<AudioSource>();
            body.SetActive(true);
            // The controller is disabled only after activation, so it has woken but no longer
            // drives the body; 20 steps let the scene settle.
            controller.enabled = false;
            Host.Step(20);

            body.SendMessage("OnFoot1Audio");
            Assert.True(sounds.footstepsAudioSource.isPlaying);
            Assert.Same(metal, sounds.DetectUnderSurfaceAudioProperties());

            // 60 steps outlast the 0.3 s step clip, so the later isPlaying check is not still
            // seeing the first footstep.
            Host.Step(60);
            metalFloor.enabled = false;
            grassFloor.enabled = true;
            body.SendMessage("OnFoot2Audio");
            Assert.False(sounds.footstepsAudioSource.isPlaying);

            // A ledge grab picks from the eight steps, whatever the length of the set's crouch sounds.
            metal.crouchStepSounds = new[] { Clip("grab", 0.3f) };
            var ledge = new GameObject("Ledge-metal").transform;
            sounds.PlayLedgeGrabSound(ledge);
            sounds.PlayLedgeGrabSound(ledge);

            // Without a sound manager the character's own surface set plays its ground effect.
            Object.DestroyImmediate(sound);
            SurfaceSoundsSet own = rig.AddComponent<SurfaceSounds>().surfaceSounds = new SurfaceSoundsSet();
            own.groundFxName = "dust";
            sounds._footFX[0] = new GameObject("Foot1FX").transform;
            var dust = new GameObject("dust").AddComponent<ParticleSystem>();
            dust.transform.SetParent(sounds._footFX[0]);
            Host.Step(60);
            body.SendMessage("OnFoot1Audio");
            Assert.True(dust.isPlaying);
            Assert.Empty(Host.Exceptions);
        }

        [Fact]
        public void BulletHitPlaysTheNextClipOfTheSurfaceSoundSet()
        {
            TestWorld.Reset();
            var wall = new GameObject("Wall");
            var box = wall.AddComponent<BoxCollider>();
            box.size = new Vector3(4f, 4f, 0.2f);
            // A thin wall stands just ahead of the origin for the bullet to hit within three
            // steps.
            wall.transform.position = new Vector3(0f, 0f, 0.4f);
            AudioClip thud = Clip("thud", 0.5f), ping = Clip("ping", 0.5f), pang = Clip("pang", 0.5f);
            var clips = wall.AddComponent<MultiAudioClipList>();
            clips.clips = new List<AudioClip> { thud };
            clips.clipLists = new List<AudioClipList> { new AudioClipList { clips = new List<AudioClip> { ping, pang } } };
            // With CurrentList at 1 the hit must play ping, the first clip of the nested list
            // rather than thud, and GetNextClip must then return pang.
            clips.CurrentList = 1;
            wall.AddComponent<SurfaceProperties>().soundSet = clips;
            var source = new GameObject("HitSound");
            source.AddComponent<AudioSource>();

            var bullet = new GameObject("Bullet");
            bullet.SetActive(false);
            bullet.AddComponent<Rigidbody>();
            var projectile = bullet.AddComponent<Projectile>();
            projectile.soundSourcePrefab = source;
            // A probability of 100 makes the hit sound certain, so the test does not depend on
            // chance.
            projectile.hitSoundProbability = 100;
            bullet.SetActive(true);
            Host.Step(3);

            // Every AudioSource in the world is searched, since the hit sound plays on an object
            // made from the prefab and not on the prefab itself.
            var played = new List<AudioSource>(Object.FindObjectsOfType<AudioSource>());
            Assert.Contains(played, s => s.clip == ping && s.isPlaying);
            Assert.Same(pang, clips.GetNextClip());
            Assert.Empty(Host.Exceptions);
        }
    }
}
