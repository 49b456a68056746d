// Stand-in for the gun handling minigame mod. Showing a gun records it; the minigame's hand is
// reduced to the actions it performs on the gun, and no minigame UI is rebuilt.
using System.Collections.Generic;
using UnityEngine;

namespace GunMinigame
{
    public static class Plugin
    {
        public static bool useMinigame = true;
    }

    public enum GrabType { Flat, Curved, Vertical }

    public static class FireModes
    {
        public const byte Safe = 0;
        public const byte Manual = 1;
        public const byte SemiAuto = 2;
        public const byte FullAuto = 3;
        public const byte ThreeRoundBurst = 4;
    }

    // What the minigame's hand does to a gun open in it.
    public interface IMinigameGun
    {
        void MinigameRack(bool racked);
        void MinigameRemoveMag();
        void MinigameToggleFireMode();
        void MinigameClearJam();
        void MinigameToggleFlashlight();
        void MinigameTrigger(bool pressed);
    }

    public interface ILaser
    {
        void Toggle();
        bool IsEnabled();
    }

    public static class Utils
    {
        public static GameObject Create(string id, Vector2 position) => global::Utils.Create(id, position);
    }

    public class MinigameInfo
    {
        public float roundHeight, inertiaHandXPosition, inertiaHandYPosition, inertiaBarrelXPosition = 0.2f, inertiaBarrelYPosition;
        public float barrelXPosition, barrelYPosition, sliderMinimumPosition, sliderMaximumPosition = 1f;
        public float unrackedToRacked = 0.3f, rackedToUnracked = 0.7f, rackedIdlePosition, unrackedIdlePosition = 1f;
        public bool grabOnSlider, pumpOutsideWindow, rackByRotation, mosynStyleRack, chargingHandle, canUseFannyPack, initialized;
        public GrabType grabType;
        public ushort dCurrentAmmo;
        public string[] ammos, magazines;
        public Sprite mainExperimentSprite, mainMilkyTriggerOnSprite, mainMilkyTriggerOffSprite, mainDuneSprite;
        public Sprite sliderFrontSprite, sliderBackSprite, grabTriggerSprite, grabHandSprite, backLayerSprite, magazineBackLayerSprite;
        public Sprite barrelSprite, rackedOnlySprite, unrackedOnlySprite, receiverTrigger, magReleaseTrigger, rackTrigger;
        public Sprite magazineDragTrigger, laserToggleTrigger, flashlightToggleTrigger, laserImage, fireToggleTrigger;
        public Sprite[] ammosInHand, ammosInPtr, ammosIcons, casingsSprite, fireModeSprites, coverAnimation;
        public Dictionary<string, Sprite> magazineSprites;
        public Dictionary<string, Sprite[]> ammosInMagazine;
    }

    public class MinigameManager : MonoBehaviour
    {
        public static MinigameManager instance;
        public bool active, IsManipulatingGun;
        public IMinigameGun gun;
        public ILaser laser;
        public MinigameInfo info;
        public Item holding, holdingInMinigame;
        public float recoil, recoilAngle;

        // The player's hand fades out of the minigame while no gun is open in it.
        public bool handFaded => !active;

        public static MinigameManager GetOrAddInstance()
        {
            if (instance == null) instance = new GameObject("MinigameManager").AddComponent<MinigameManager>();
            return instance;
        }

        public static bool IsAnyGameUIOpen() => false;

        public void Show(MinigameInfo info, IMinigameGun gun, ILaser laser)
        {
            this.info = info;
            this.gun = gun;
            this.laser = laser;
            info.initialized = true;
            active = true;
        }

        public void Hide()
        {
            active = false;
            gun = null;
            laser = null;
            info = null;
        }

        public void AddRecoil(float recoil, float angle)
        {
            this.recoil += recoil;
            recoilAngle += angle;
        }
    }
}
