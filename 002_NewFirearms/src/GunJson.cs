/*
 * Plain data classes that Newtonsoft.Json fills from a gun's gun.json and a magazine's mag.json.
 * The field initializers act as defaults, because a key missing from the JSON leaves the
 * initialized value in place. Each string path field is JSON input, while every JsonIgnore field
 * is never read or written by the serializer, so it stays null until loading code assigns it.
 * Plugin.RegisterGunCuCore and RegisterMagCuCore store these objects under the item id and pass
 * spawnFrequency on as the item's loot weight.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace NewFirearms
{
    /// <summary>
    /// A gun's gun.json. The string paths come from the JSON; the JsonIgnore fields are what
    /// ItemLoader loads from them.
    /// </summary>
    public class GunJson
    {
        /// <summary>
        /// Defaults to "weapon" when gun.json has no category key; MagJson uses "utility" instead.
        /// </summary>
        public string category = "weapon";
        public string fullName;
        public string description;
        public float weight = 1f;
        public float slotRotation;
        public int value;
        public int recognition;
        public bool onlyHoldInHands;
        public bool milkyCanSell;
        public bool craftable;
        public List<string> recipe;
        public float craftBiochem;
        public float craftHammering;
        public float craftCutting;
        public int craftInt;
        /// <summary>
        /// Passed to ItemRegistry.RegisterItem as the loot weight; 1 is the same weight Plugin
        /// gives vanilla rounds.
        /// </summary>
        public float spawnFrequency = 1f;

        public FeedKind feedType;
        /// <summary>
        /// Defaults to 1 when the key is absent, unlike value and recognition above, which have no
        /// initializer and fall to 0.
        /// </summary>
        public int internalCapacity = 1;
        /// <summary>
        /// Elements are AmmoInfo objects here, while MagJson.ammoTypes is a plain string list, so
        /// the two files write ammo types in different shapes.
        /// </summary>
        public List<AmmoInfo> ammoTypes;
        public List<byte> fireModes;
        public List<string> magazineType;
        public float ppu = 8f;
        public float barrelOffset;
        public float desiredGasTime = 0.1f;
        public float batteryDrainPerShot;
        public bool needRetract;
        public float batteryDrainPerRetract;
        public bool hasFlashlight;
        public bool hasLaser;

        public string normalTexturePath;
        public string rackedTexturePath;
        public List<string> bulletsSpritesPath;
        public List<string> fireModesSpritePath;
        public string rackSpritePath;
        public string unrackSpritePath;
        public string removeMagSpritePath;
        public Dictionary<string, string> magazineTexturesPath;
        public string shootAudioPath;
        public string unshootAudioPath;
        public string jamAudioPath;
        public string rackAudioPath;
        public string unrackAudioPath;
        public string loadRoundAudioPath;
        public string loadMagAudioPath;
        public string removeMagAudioPath;
        public string toggleFireModeAudioPath;
        /// <summary>
        /// Has no initializer, so it stays null when gun.json has no minigame object; code reading
        /// it must handle a gun without one.
        /// </summary>
        public MinigameConfig minigame;

        /// <summary>
        /// From here on the fields are JsonIgnore: a gun.json key with one of these names is
        /// skipped, and serializing a GunJson leaves the loaded assets out.
        /// </summary>
        [JsonIgnore] public Texture2D normalTexture;
        [JsonIgnore] public Texture2D rackedTexture;
        [JsonIgnore] public Sprite[] bulletsSprites;
        [JsonIgnore] public Dictionary<string, Texture2D> magazineTextures;
        [JsonIgnore] public List<Sprite> fireModesSprite;
        [JsonIgnore] public Sprite rackSprite;
        [JsonIgnore] public Sprite unrackSprite;
        [JsonIgnore] public Sprite removeMagSprite;
        [JsonIgnore] public AudioClip shootAudio;
        [JsonIgnore] public AudioClip unshootAudio;
        [JsonIgnore] public AudioClip jamAudio;
        [JsonIgnore] public AudioClip rackAudio;
        [JsonIgnore] public AudioClip unrackAudio;
        [JsonIgnore] public AudioClip loadRoundAudio;
        [JsonIgnore] public AudioClip loadMagAudio;
        [JsonIgnore] public AudioClip removeMagAudio;
        [JsonIgnore] public AudioClip toggleFireModeAudio;
    }

    /// <summary>
    /// A magazine's, ammo box's or battery's mag.json.
    /// </summary>
    public class MagJson
    {
        public string category = "utility";
        public string fullName;
        public string description;
        public float weight = 0.2f;
        public float slotRotation;
        public int value;
        public int recognition;
        public bool milkyCanSell;
        public bool craftable;
        public List<string> recipe;
        public float craftBiochem;
        public float craftHammering;
        public float craftCutting;
        public int craftInt;
        public float spawnFrequency = 1f;

        /// <summary>
        /// With no type key the magazine gets the enum's default value.
        /// </summary>
        public MagazineKind type;
        public int capacity;
        public List<string> ammoTypes;
        public List<string> magazineType;
        /// <summary>
        /// Only the non-empty state has a path here; emptySprite below has no path field, so JSON
        /// never sets it.
        /// </summary>
        public string nonEmptySpritePath;
        public string loadRoundAudioPath;
        public string unloadRoundAudioPath;

        [JsonIgnore] public Sprite emptySprite;
        [JsonIgnore] public Sprite nonEmptySprite;
        [JsonIgnore] public AudioClip loadRoundAudio;
        [JsonIgnore] public AudioClip unloadRoundAudio;
    }

    /// <summary>
    /// The minigame block of gun.json: the minigame's own settings plus the sprite paths that
    /// ItemLoader turns into its sprites.
    /// </summary>
    public class MinigameConfig : GunMinigame.MinigameInfo
    {
        /// <summary>
        /// The class inherits GunMinigame.MinigameInfo, so the serializer fills that class's public
        /// members from the same minigame object as these path fields.
        /// </summary>
        public string mainExperimentPath;
        public string mainMilkyTriggerOnPath;
        public string mainMilkyTriggerOffPath;
        public string mainDunePath;
        public string sliderFrontPath;
        public string sliderBackPath;
        public string grabTrigger;
        public string backLayerPath;
        public string magazineBackLayerPath;
        public string barrelPath;
        public string rackedOnlyPath;
        public string unrackedOnlyPath;
        public string receiverPath;
        public string magReleasePath;
        public string rackTriggerPath;
        public string magazineDragPath;
        public string laserTogglePath;
        public string flashlightTogglePath;
        public string laserPath;
        public string fireTogglePath;
        public string[] ammosInHandPaths;
        public string[] ammosInPtrPaths;
        public string[] casingsPath;
        public string[] fireModePaths;
        public string[] coverAnimationPaths;
        public Dictionary<string, string> magazinePaths;
        public Dictionary<string, string[]> ammosInMagazinePaths;
    }
}
