/*
 * Creates a sound player when a loaded scene contains a GameManager, and plays game events through
 * a fixed pool of 2D voices plus a looping ambient track. Static entry points such as Cue, Shot,
 * Impact, Monster and Death forward to Play on the single Instance and do nothing when there is
 * none. Play throttles each sound group and picks a free or lower-priority voice. Mix then
 * rescales every playing voice so their summed gain stays under a ceiling. Update reruns Mix and
 * fades the ambient loop, while game, wave, placement and UI click events trigger cues through
 * handlers subscribed in Start.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Fortress.Buildings;
using Fortress.Core;
using Fortress.Voxel;
using Fortress.Waves;

namespace Fortress.Audio
{
    [DefaultExecutionOrder(1100)]
    public sealed class FortressAudio : MonoBehaviour
    {
        public const int VoiceLimit = 16;
        /// <summary>
        /// Indexed by weapon id in Shot. Ids outside 0..16 are clamped to the first or last entry.
        /// </summary>
        static readonly string[] ShotKeys = {"shot0","shot1","shot2","shot3","shot4","shot5","shot6","shot7","shot8","shot9","shot10","shot11","shot12","shot13","shot14","shot15","shot16"};
        /// <summary>
        /// Impact indexes this by the CannonElement cast to int, clamped to 0..4.
        /// </summary>
        static readonly string[] ImpactKeys = {"impactPhysical","impactFire","impactIce","impactPoison","impactLightning"};
        public static FortressAudio Instance { get; private set; }

        readonly Dictionary<string,AudioClip> clips=new Dictionary<string,AudioClip>();
        readonly Dictionary<string,float> nextAllowed=new Dictionary<string,float>();
        readonly AudioSource[] voices=new AudioSource[VoiceLimit];
        /// <summary>
        /// These arrays run parallel to voices and hold the gain, priority and combat flag of
        /// whatever each voice last started.
        /// </summary>
        readonly float[] gains=new float[VoiceLimit];
        readonly int[] priorities=new int[VoiceLimit];
        readonly bool[] combat=new bool[VoiceLimit];
        readonly List<VisualElement> uiRoots=new List<VisualElement>();
        AudioSource ambient;
        GameManager manager;
        WaveManager waves;
        BuildingPlacer placer;
        Camera gameCamera;

        public int ActiveVoices { get { int c=0; foreach(var v in voices) if(v.isPlaying)c++; return c; } }
        public static float EffectsVolume => Mathf.Clamp01(PlayerPrefs.GetFloat("fortress.sfx", 1f));
        public static float BackgroundVolume => Mathf.Clamp01(PlayerPrefs.GetFloat("fortress.ambient", .65f));

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // Removing before adding keeps a single subscription if Bootstrap runs again.
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
            Install();
        }
        static void SceneLoaded(Scene scene, LoadSceneMode mode)=>Install();
        static void Install(){ if(Instance==null && FindAnyObjectByType<GameManager>()!=null) new GameObject("Fortress audio").AddComponent<FortressAudio>(); }

        void Awake()
        {
            // A duplicate destroys its own object and never subscribes to anything.
            if(Instance!=null && Instance!=this){Destroy(gameObject);return;}
            Instance=this;
            for(int i=0;i<VoiceLimit;i++) voices[i]=gameObject.AddComponent<AudioSource>();
            // Voices are 2D with no Doppler, so position only affects the stereo pan set in Play.
            foreach(var v in voices){v.playOnAwake=false;v.spatialBlend=0;v.dopplerLevel=0;v.priority=128;}
            // In Unity, priority 0 is most important, so the ambient loop at 200 yields to effects
            // at 128 when channels run out.
            ambient=gameObject.AddComponent<AudioSource>();ambient.playOnAwake=false;ambient.loop=true;ambient.spatialBlend=0;ambient.priority=200;
            AudioListener.volume=Mathf.Clamp01(PlayerPrefs.GetFloat("fortress.volume",.8f));
            // Generating clips up front keeps clip creation out of the first play of each
            // preloaded sound.
            foreach(var key in ShotKeys) Clip(key);
            foreach(var key in new[]{"impactPhysical","impactFire","impactIce","impactPoison","impactLightning","monsterRaider","monsterHealer","monsterTank","monsterBooster","death","build","merge","research","ui","wave","victory","defeat","ambient"}) Clip(key);
        }
        void Start()
        {
            manager=GameManager.Instance;waves=FindAnyObjectByType<WaveManager>();placer=FindAnyObjectByType<BuildingPlacer>();gameCamera=Camera.main;
            if(manager)manager.StateChanged+=StateChanged;
            if(waves)waves.WaveStarted+=WaveStarted;
            if(placer)placer.BuildingPlaced+=Built;
            // Only UI documents present at Start get the click handler. The roots are kept so
            // OnDestroy can unregister it.
            foreach(var doc in FindObjectsByType<UIDocument>(FindObjectsSortMode.None)){var root=doc.rootVisualElement;root.RegisterCallback<ClickEvent>(Clicked);uiRoots.Add(root);}
            ambient.clip=Clip("ambient");ambient.volume=0;ambient.Play();
        }
        AudioClip Clip(string key)=>clips.TryGetValue(key,out var c)?c:clips[key]=ProceduralSoundBank.Create(key);
        /// <summary>
        /// The click target may be a child inside a button, so the nearest Button ancestor is used.
        /// Disabled buttons stay silent.
        /// </summary>
        static void Clicked(ClickEvent evt){var source=evt.target as VisualElement;var button=source as Button ?? source?.GetFirstAncestorOfType<Button>();if(button!=null&&button.enabledInHierarchy)Cue("ui");}
        void Built(Building building, Vector2Int cell)=>Cue("build");
        void WaveStarted(int wave)=>Cue("wave");
        void StateChanged(GameState state)
        {
            // Leaving Running cuts combat voices at once, but lets cues such as the defeat sound
            // play.
            if(state!=GameState.Running)for(int i=0;i<VoiceLimit;i++)if(combat[i])voices[i].Stop();
            if(state==GameState.GameOver)Cue("defeat");if(state==GameState.Victory)Cue("victory");
        }
        public static void SetEffectsVolume(float value)=>PlayerPrefs.SetFloat("fortress.sfx",Mathf.Clamp01(value));
        public static void SetBackgroundVolume(float value)=>PlayerPrefs.SetFloat("fortress.ambient",Mathf.Clamp01(value));
        /// <summary>
        /// Each cue key is its own throttle group, so one cue repeats at most every 0.09 s.
        /// Priority 3 can steal any voice of lower priority.
        /// </summary>
        public static void Cue(string key){Instance?.Play(key,"cue:"+key,.09f,3,.26f,false,Vector3.zero);}
        /// <summary>
        /// All weapons share the "shots" group, so at most one shot starts per 0.045 s however many
        /// towers fire.
        /// </summary>
        public static void Shot(int weaponId,Vector3 position){Instance?.Play(ShotKeys[Mathf.Clamp(weaponId,0,ShotKeys.Length-1)],"shots",.045f,1,.24f,true,position);}
        public static void Impact(CannonElement element,Vector3 position){Instance?.Play(ImpactKeys[Mathf.Clamp((int)element,0,4)],"impacts",.075f,1,.18f,true,position);}
        /// <summary>
        /// Unknown roles fall back to the raider sound. Priority 0 can never steal, so monster
        /// sounds only take idle voices.
        /// </summary>
        public static void Monster(string role,Vector3 position){Instance?.Play(role=="Tank"?"monsterTank":role=="Healer"?"monsterHealer":role=="Booster"?"monsterBooster":"monsterRaider","monsters",1.1f,0,.21f,true,position);}
        public static void Death(Vector3 position){Instance?.Play("death","deaths",.15f,2,.2f,true,position);}

        void Play(string key,string group,float gap,int priority,float gain,bool isCombat,Vector3 position)
        {
            // Combat sounds are dropped while the game is not running. With no GameManager they
            // are allowed.
            if(AudioListener.pause || EffectsVolume<=0 || (isCombat && manager!=null && !manager.IsRunning))return;
            float now=Time.unscaledTime;if(nextAllowed.TryGetValue(group,out float wait)&&now<wait)return;
            // Takes the first idle voice; otherwise it steals the playing voice with the lowest
            // priority strictly below the request. Example: a request at 2 over voices at 1, 0 and
            // 3 steals the one at 0.
            int free=-1,steal=-1,weakest=priority;
            for(int i=0;i<VoiceLimit;i++){if(!voices[i].isPlaying){free=i;break;}if(priorities[i]<weakest){weakest=priorities[i];steal=i;}}
            // With no slot the sound is dropped, and the group's throttle does not start.
            int slot=free>=0?free:steal;if(slot<0)return;
            nextAllowed[group]=now+gap;var source=voices[slot];source.Stop();priorities[slot]=priority;gains[slot]=gain;combat[slot]=isCombat;
            // Viewport x from 0 to 1 maps to (x-0.5)*1.1, clamped to ±0.65. At x=1 the pan is
            // 0.55; an off-screen x=1.3 gives 0.65.
            source.clip=Clip(key);source.pitch=1;source.panStereo=isCombat&&gameCamera!=null?Mathf.Clamp((gameCamera.WorldToViewportPoint(position).x-.5f)*1.1f,-.65f,.65f):0;
            source.volume=0;source.Play();Mix();
        }
        /// <summary>
        /// Above a total gain of 0.82, every voice is scaled by 0.82/total. Example: five shots at
        /// 0.24 total 1.2, so each plays at about 0.164 times EffectsVolume.
        /// </summary>
        void Mix(){float total=0;for(int i=0;i<VoiceLimit;i++) if(voices[i].isPlaying) total+=gains[i];float limiter=EffectsVolume*(total>.82f?.82f/total:1);for(int i=0;i<VoiceLimit;i++) if(voices[i].isPlaying)voices[i].volume=gains[i]*limiter;}
        void Update()
        {
            Mix();
            // The ambient target is 13% of the background setting while running and 6.5%
            // otherwise, reached at 0.10 per unscaled second. The default of 0.65 gives 0.0845 in
            // play.
            float target=BackgroundVolume*(manager!=null&&manager.IsRunning?.13f:.065f);
            ambient.volume=Mathf.MoveTowards(ambient.volume,target,Time.unscaledDeltaTime*.10f);
        }
        void OnDestroy()
        {
            // A duplicate destroyed in Awake must not clear the live Instance.
            if(Instance!=this)return;
            if(manager)manager.StateChanged-=StateChanged;
            if(waves)waves.WaveStarted-=WaveStarted;
            if(placer)placer.BuildingPlaced-=Built;
            foreach(var root in uiRoots)root.UnregisterCallback<ClickEvent>(Clicked);
            foreach(var clip in clips.Values)if(clip!=null)Destroy(clip);
            // Clearing Instance lets Install create a fresh player on a later scene load.
            Instance=null;
        }
    }
}
