/*
 * Checks parsed gun, magazine and round configs before use, and collects every problem instead of
 * stopping at the first. Gun, Magazine and Round are the entry points. Each runs its field checks
 * through Require, which appends "field: message" strings to one shared list. Each then calls
 * Finish, which throws ConfigValidationException with the whole list if it is non-empty. Sprite
 * paths resolve against the item folder given to the constructor, while COPY__ names are looked up
 * through the supplied delegate instead of on disk; a null config object throws at once with a
 * single error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GunMinigame;

namespace NewFirearms;

internal sealed class ConfigValidation
{
    private readonly string folder;
    /// <summary>
    /// Answers whether a COPY__ sprite name is already cached; Sprite calls it only for paths with
    /// that prefix.
    /// </summary>
    private readonly Func<string, bool> cachedSprite;
    /// <summary>
    /// Every check on this instance adds to this list and nothing here clears it, so Finish reports
    /// everything recorded since construction.
    /// </summary>
    private readonly List<string> errors = new();

    internal ConfigValidation(string folder, Func<string, bool> cachedSprite)
    {
        this.folder = folder;
        this.cachedSprite = cachedSprite;
    }

    /// <summary>
    /// Each rule is passed in as a boolean, so several rules on one field can each add their own
    /// message.
    /// </summary>
    private void Require(bool valid, string field, string expected)
    {
        if (!valid)
            errors.Add($"{field}: {expected}");
    }

    private void Finish()
    {
        if (errors.Count > 0)
            throw new ConfigValidationException(errors);
    }

    /// <summary>
    /// Handles three cases. A blank path is an error only when required. A COPY__ name must be
    /// known to the cache delegate. Anything else must name a PNG under the item folder with the
    /// extension left off, so "parts/slide" is checked as folder/parts/slide.png.
    /// </summary>
    private void Sprite(string path, string field, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Require(!required, field, "a sprite path is required (relative to the item folder, without .png).");
            return;
        }

        if (path.StartsWith("COPY__", StringComparison.Ordinal))
        {
            Require(cachedSprite(path), field, $"cached sprite '{path}' does not exist; check its spelling and loading order.");
            return;
        }

        Require(File.Exists(Path.Combine(folder, path + ".png")), field,
            $"sprite file '{Path.Combine(folder, path)}.png' does not exist; paths must omit .png.");
    }

    /// <summary>
    /// A null array fails only when required. Otherwise the count must reach minimum, and each
    /// entry goes through Sprite as optional, so blank entries pass. With minimum 3 and two
    /// non-blank paths, this records one count error plus any missing-file errors.
    /// </summary>
    private void SpriteArray(IList<string> paths, string field, int minimum = 0, bool required = false)
    {
        Require(!required || paths != null, field, $"expected at least {minimum} entries, one per ammo type.");
        if (paths == null)
            return;
        Require(paths.Count >= minimum, field, $"has {paths.Count} entries; expected at least {minimum}.");
        for (int x = 0; x < paths.Count; x++)
            Sprite(paths[x], $"{field}[{x}]");
    }

    /// <summary>
    /// Behaves like Sprite, except that COPY__ names are rejected outright, so texture fields
    /// always need a file in the item folder.
    /// </summary>
    private void Texture(string path, string field, bool required = false)
    {
        if (path != null && path.StartsWith("COPY__", StringComparison.Ordinal))
        {
            errors.Add($"{field}: COPY__ is supported for sprite fields, not texture fields; use a local PNG path without .png.");
            return;
        }
        Sprite(path, field, required);
    }

    /// <summary>
    /// When required, both null and empty fail; each entry that is present must be non-blank
    /// whether or not the array is required.
    /// </summary>
    private void Ids(IList<string> ids, string field, bool required)
    {
        Require(!required || (ids != null && ids.Count > 0), field, "expected a non-empty array of item/type IDs.");
        if (ids == null)
            return;
        for (int x = 0; x < ids.Count; x++)
            Require(!string.IsNullOrWhiteSpace(ids[x]), $"{field}[{x}]", "ID cannot be null or empty.");
    }

    /// <summary>
    /// A craftable item needs a recipe array, though an empty one is accepted; for items that are
    /// not craftable, recipe checks are skipped entirely.
    /// </summary>
    private void Recipe(bool craftable, IList<string> recipe)
    {
        Require(!craftable || recipe != null, "recipe", "an array is required when craftable is true (use [] for no solid ingredients).");
        if (craftable)
            Ids(recipe, "recipe", false);
    }

    /// <summary>
    /// NaN fails both comparisons and is rejected. Positive infinity is also rejected because it
    /// exceeds int.MaxValue converted to float.
    /// </summary>
    private void SpawnFrequency(float frequency)
    {
        Require(frequency >= 0f && frequency <= int.MaxValue, "spawnFrequency",
            "must be finite, non-negative, and fit an integer loot pool entry count.");
    }

    /// <summary>
    /// Feed-type rules come first because several later fields depend on the chosen feed.
    /// </summary>
    internal void Gun(GunJson gun)
    {
        if (gun == null)
            throw new ConfigValidationException(new[] { "$: expected a JSON object, got null." });
        SpawnFrequency(gun.spawnFrequency);
        Require(Enum.IsDefined(typeof(FeedKind), gun.feedType), "feedType", "expected Magazine (1), Tube (2), Barrel (3), Revolver (4), or Battery (5).");
        // Retraction, retract drain and the flashlight are battery-only features; a nonzero
        // retract drain also requires needRetract.
        Require(!gun.needRetract || gun.feedType == FeedKind.Battery, "needRetract", "requires feedType 5 (battery magazine).");
        Require(gun.batteryDrainPerRetract >= 0f && gun.batteryDrainPerRetract <= 1f, "batteryDrainPerRetract", "must be between 0 and 1 (fraction of full cell charge per manual retraction).");
        Require(gun.batteryDrainPerRetract == 0f || (gun.feedType == FeedKind.Battery && gun.needRetract), "batteryDrainPerRetract", "requires feedType 5 and needRetract when greater than zero.");
        Require(!gun.hasFlashlight || gun.feedType == FeedKind.Battery, "hasFlashlight", "requires feedType 5 (battery magazine).");
        Require(!gun.hasFlashlight || gun.minigame != null, "minigame", "is required when hasFlashlight is true.");
        // The null-conditional makes a missing minigame fail here too, so hasFlashlight with no
        // minigame records two errors.
        Require(!gun.hasFlashlight || !string.IsNullOrWhiteSpace(gun.minigame?.flashlightTogglePath), "minigame.flashlightTogglePath", "a toggle hit-area sprite is required when hasFlashlight is true.");
        Require(gun.internalCapacity > 0, "internalCapacity", "must be greater than zero.");
        // Magazine-fed and battery-fed guns need a capacity of exactly 1; tube, barrel and
        // revolver feeds may use any positive capacity.
        Require(gun.feedType is not (FeedKind.Magazine or FeedKind.Battery) || gun.internalCapacity == 1, "internalCapacity", "must be 1 for magazine-fed and battery-fed guns.");
        if (gun.feedType == FeedKind.Battery)
        {
            Require(gun.batteryDrainPerShot > 0f && gun.batteryDrainPerShot <= 1f, "batteryDrainPerShot", "must be greater than zero and at most 1 (fraction of full charge per shot).");
            // If ammoTypes is null, the comparison is null == 1 and fails, in addition to the
            // count error below.
            Require(gun.ammoTypes?.Count == 1, "ammoTypes", "battery-fed guns require exactly one firing profile.");
        }
        // The > 0 test already rejects NaN, so only positive infinity needs to be excluded
        // explicitly.
        Require(gun.ppu > 0f && !float.IsInfinity(gun.ppu), "ppu", "must be a finite number greater than zero.");

        int count = gun.ammoTypes?.Count ?? 0;
        // count is reused below as the expected length of per-ammo sprite arrays and is passed on
        // to Minigame.
        Require(count > 0 && count <= 127, "ammoTypes", $"has {count} entries; expected 1 to 127.");
        for (int x = 0; x < count; x++)
        {
            var ammo = gun.ammoTypes[x];
            Require(ammo != null, $"ammoTypes[{x}]", "expected an ammo object, got null.");
            // A null entry is reported once and skipped, so its fields add no further errors.
            if (ammo == null)
                continue;
            Require(!string.IsNullOrWhiteSpace(ammo.round), $"ammoTypes[{x}].round", "an item ID is required.");
            Require(ammo.additionalStun >= 0f && !float.IsInfinity(ammo.additionalStun), $"ammoTypes[{x}].additionalStun", "must be finite and greater than or equal to zero (seconds).");
            Sprite(ammo.casingSprite, $"ammoTypes[{x}].casingSprite");
            Sprite(ammo.minigameCasingSprite, $"ammoTypes[{x}].minigameCasingSprite");
            if (ammo.explosionParams != null)
            {
                float velocity = ammo.explosionParams.projectileVelocity;
                float minimumTravelDistance = ammo.explosionParams.minimumTravelDistance;
                Require(velocity > 0f && !float.IsInfinity(velocity), $"ammoTypes[{x}].explosionParams.projectileVelocity", "must be a finite number greater than zero.");
                Require(minimumTravelDistance >= 0f && !float.IsInfinity(minimumTravelDistance), $"ammoTypes[{x}].explosionParams.minimumTravelDistance", "must be a finite number greater than or equal to zero.");
            }
        }

        Require(gun.fireModes != null && gun.fireModes.Count > 0, "fireModes", "a non-empty array is required.");
        // Holds the highest fire-mode value listed. For example, fireModes [0, 2] gives 2, so mode
        // sprite arrays need at least lastMode + 1 = 3 entries.
        int lastMode = 0;
        if (gun.fireModes != null)
            for (int x = 0; x < gun.fireModes.Count; x++)
            {
                Require(gun.fireModes[x] <= FireModes.ThreeRoundBurst, $"fireModes[{x}]", "expected 0 (safe), 1 (manual), 2 (semi-auto), 3 (full-auto), or 4 (three-round burst).");
                lastMode = Math.Max(lastMode, (int)gun.fireModes[x]);
            }
        // Other feed types may omit magazineType, but any entries present are still checked for
        // blank IDs.
        Require(gun.feedType is not (FeedKind.Magazine or FeedKind.Battery) || gun.magazineType != null, "magazineType", "an array is required for magazine-fed and battery-fed guns.");
        Ids(gun.magazineType, "magazineType", false);
        Recipe(gun.craftable, gun.recipe);
        Texture(gun.normalTexturePath, "normalTexturePath", true);
        Texture(gun.rackedTexturePath, "rackedTexturePath", true);
        // Checked only when non-empty. With 3 ammo types at least 5 entries are needed: two fixed
        // slots come before the per-ammo sprites.
        if (gun.bulletsSpritesPath?.Count > 0)
        {
            Require(gun.bulletsSpritesPath.Count >= count + 2, "bulletsSpritesPath",
                $"has {gun.bulletsSpritesPath.Count} entries; expected at least {count + 2}: empty, spent casing, then one sprite for each of {count} ammoTypes entries.");
            SpriteArray(gun.bulletsSpritesPath, "bulletsSpritesPath");
        }
        if (gun.fireModesSpritePath?.Count > 0)
            SpriteArray(gun.fireModesSpritePath, "fireModesSpritePath", lastMode + 1);
        Sprite(gun.rackSpritePath, "rackSpritePath");
        Sprite(gun.unrackSpritePath, "unrackSpritePath");
        Sprite(gun.removeMagSpritePath, "removeMagSpritePath");
        if (gun.magazineTexturesPath != null)
            foreach (var x in gun.magazineTexturesPath)
                Texture(x.Value, $"magazineTexturesPath['{x.Key}']");
        // The minigame checks need the ammo count and highest fire mode to size their arrays.
        if (gun.minigame != null)
            Minigame(gun.minigame, count, lastMode);
        // With no minigame, the comparison null != true holds, so this check passes.
        Require(gun.minigame?.pumpOutsideWindow != true || gun.feedType == FeedKind.Tube,
            "minigame.pumpOutsideWindow", "requires a tube-fed gun (feedType 2).");
        Finish();
    }

    /// <summary>
    /// Uses count (the ammoTypes length) and lastMode from Gun. It only records errors and leaves
    /// the call to Finish to Gun.
    /// </summary>
    private void Minigame(MinigameConfig game, int count, int lastMode)
    {
        Require(game.roundHeight >= 0f && !float.IsInfinity(game.roundHeight), "minigame.roundHeight", "must be a finite, non-negative height; zero hides the chamber preview and keeps original sizes for ejection/jam visuals.");
        var handBarrel = new[] {
            game.inertiaHandXPosition, game.inertiaHandYPosition, game.inertiaBarrelXPosition, game.inertiaBarrelYPosition,
        };
        string[] handBarrelFields = { "inertiaHandXPosition", "inertiaHandYPosition", "inertiaBarrelXPosition", "inertiaBarrelYPosition" };
        // NaN fails both bounds, so non-numeric positions are caught here.
        for (int x = 0; x < handBarrel.Length; x++)
            Require(handBarrel[x] >= -0.5f && handBarrel[x] <= 0.5f, $"minigame.{handBarrelFields[x]}",
                "must be between -0.5 and 0.5 (fraction of window width/height from its center).");
        float deltaX = game.inertiaBarrelXPosition - game.inertiaHandXPosition;
        float deltaY = game.inertiaBarrelYPosition - game.inertiaHandYPosition;
        // Comparing squared distance avoids a square root. Hand (0, 0) and barrel (0.03, 0.04)
        // give 0.0025, exactly 0.05², which passes.
        Require(deltaX * deltaX + deltaY * deltaY >= 0.05f * 0.05f, "minigame.inertiaBarrelXPosition / inertiaBarrelYPosition",
            "must be at least 0.05 away from the hand anchor.");
        Sprite(game.mainExperimentPath, "minigame.mainExperimentPath", true);
        Sprite(game.mainMilkyTriggerOnPath, "minigame.mainMilkyTriggerOnPath", true);
        Sprite(game.mainMilkyTriggerOffPath, "minigame.mainMilkyTriggerOffPath", true);
        Sprite(game.mainDunePath, "minigame.mainDunePath", true);
        // Omitting ammos is allowed; an array that is present must match ammoTypes one-to-one.
        Require(game.ammos == null || game.ammos.Length == count, "minigame.ammos", $"must have {count} entries to match ammoTypes, or be omitted to generate automatically.");
        Require(game.dCurrentAmmo < count, "minigame.dCurrentAmmo", "must index ammoTypes; omit this runtime field to start at the first ammo type.");
        Require(!game.initialized, "minigame.initialized", "must be omitted or false; this is runtime state, not a config option.");
        // An array of only blank entries is treated as absent. One non-blank path is enough to
        // require count entries.
        if (game.ammosInHandPaths?.Any(path => !string.IsNullOrWhiteSpace(path)) == true)
            SpriteArray(game.ammosInHandPaths, "minigame.ammosInHandPaths", count);
        if (game.ammosInPtrPaths?.Any(path => !string.IsNullOrWhiteSpace(path)) == true)
            SpriteArray(game.ammosInPtrPaths, "minigame.ammosInPtrPaths", count);
        // Needs count + 1 entries, for example 4 for 3 ammo types.
        if (game.casingsPath?.Length > 0)
            SpriteArray(game.casingsPath, "minigame.casingsPath", count + 1);
        if (game.fireModePaths?.Length > 0)
            SpriteArray(game.fireModePaths, "minigame.fireModePaths", lastMode + 1);
        SpriteArray(game.coverAnimationPaths, "minigame.coverAnimationPaths");
        Sprite(game.sliderFrontPath, "minigame.sliderFrontPath");
        // grabTrigger is checked only when grabOnSlider is false; when it is true, the slider
        // front sprite becomes mandatory instead.
        if (!game.grabOnSlider)
            Sprite(game.grabTrigger, "minigame.grabTrigger");
        Require(!game.grabOnSlider || !string.IsNullOrWhiteSpace(game.sliderFrontPath), "minigame.sliderFrontPath", "is required when grabOnSlider is true.");
        Require(!game.pumpOutsideWindow || (game.grabOnSlider && !game.rackByRotation && !game.mosynStyleRack && !game.chargingHandle),
            "minigame.pumpOutsideWindow", "requires grabOnSlider and a linear, non-charging slider (rackByRotation and mosynStyleRack must be false).");
        Require(Enum.IsDefined(typeof(GrabType), game.grabType), "minigame.grabType", "must be Flat, Curved, or Vertical (0, 1, or 2).");
        Sprite(game.sliderBackPath, "minigame.sliderBackPath");
        Sprite(game.backLayerPath, "minigame.backLayerPath");
        Sprite(game.magazineBackLayerPath, "minigame.magazineBackLayerPath");
        Sprite(game.barrelPath, "minigame.barrelPath");
        // A barrel sprite is allowed with rotation racking only when mosynStyleRack is also set.
        Require(string.IsNullOrWhiteSpace(game.barrelPath) || !game.rackByRotation || game.mosynStyleRack, "minigame.barrelPath", "requires a linear slider; disable rackByRotation.");
        Require(!float.IsNaN(game.barrelXPosition) && !float.IsInfinity(game.barrelXPosition), "minigame.barrelXPosition", "must be a finite fraction of screen width.");
        Require(!float.IsNaN(game.barrelYPosition) && !float.IsInfinity(game.barrelYPosition), "minigame.barrelYPosition", "must be a finite fraction of screen height.");
        Sprite(game.rackedOnlyPath, "minigame.rackedOnlyPath");
        Sprite(game.unrackedOnlyPath, "minigame.unrackedOnlyPath");
        Sprite(game.receiverPath, "minigame.receiverPath");
        Sprite(game.magReleasePath, "minigame.magReleasePath");
        Sprite(game.rackTriggerPath, "minigame.rackTriggerPath");
        Sprite(game.magazineDragPath, "minigame.magazineDragPath");
        Sprite(game.laserTogglePath, "minigame.laserTogglePath");
        Sprite(game.flashlightTogglePath, "minigame.flashlightTogglePath");
        Sprite(game.laserPath, "minigame.laserPath");
        Sprite(game.fireTogglePath, "minigame.fireTogglePath");
        // The slider may run in either direction, so the thresholds are bounded by the sorted
        // pair, not by the two fields as written.
        float minimum = Math.Min(game.sliderMinimumPosition, game.sliderMaximumPosition);
        float maximum = Math.Max(game.sliderMinimumPosition, game.sliderMaximumPosition);
        Require(game.unrackedToRacked >= minimum && game.unrackedToRacked <= maximum, "minigame.unrackedToRacked", "must be between sliderMinimumPosition and sliderMaximumPosition.");
        Require(game.rackedToUnracked >= minimum && game.rackedToUnracked <= maximum, "minigame.rackedToUnracked", "must be between sliderMinimumPosition and sliderMaximumPosition.");
        // Threshold order follows the slider direction. With minimum 0 and maximum 1,
        // unrackedToRacked 0.3 and rackedToUnracked 0.7 pass; with minimum 1 and maximum 0, the
        // same pair must be swapped.
        Require(game.sliderMinimumPosition <= game.sliderMaximumPosition
            ? game.unrackedToRacked <= game.rackedToUnracked
            : game.unrackedToRacked >= game.rackedToUnracked,
            "minigame.rackedToUnracked", "must be at or beyond unrackedToRacked toward sliderMaximumPosition, so the thresholds do not overlap.");
        if (game.pumpOutsideWindow)
        {
            // direction makes "toward maximum" a positive product. For example, direction 1,
            // unrackedToRacked 0.3 and rackedIdlePosition 0.1 give (0.1 - 0.3) * 1 = -0.2, which
            // passes.
            float direction = game.sliderMinimumPosition <= game.sliderMaximumPosition ? 1f : -1f;
            Require((game.rackedIdlePosition - game.unrackedToRacked) * direction < 0f, "minigame.rackedIdlePosition",
                "must pass unrackedToRacked toward sliderMinimumPosition for outside pumping.");
            Require((game.unrackedIdlePosition - game.rackedToUnracked) * direction > 0f, "minigame.unrackedIdlePosition",
                "must pass rackedToUnracked toward sliderMaximumPosition for outside pumping.");
        }
        // An empty dictionary satisfies the fanny-pack rule.
        Require(!game.canUseFannyPack || game.magazinePaths != null, "minigame.magazinePaths", "a dictionary is required when canUseFannyPack is true (use {} for no magazines).");
        if (game.magazinePaths != null)
            foreach (var x in game.magazinePaths)
            {
                Sprite(x.Value, $"minigame.magazinePaths['{x.Key}']");
                // Whenever ammosInMagazinePaths exists, every magazine sprite key must also appear
                // in it; if it is null, this cross-check is skipped.
                if (game.ammosInMagazinePaths != null)
                    Require(game.ammosInMagazinePaths.ContainsKey(x.Key), $"minigame.ammosInMagazinePaths['{x.Key}']", "missing entry for a magazine listed in magazinePaths.");
            }
        // Each listed magazine needs a non-null array with one sprite per ammo type.
        if (game.ammosInMagazinePaths != null)
            foreach (var x in game.ammosInMagazinePaths)
                SpriteArray(x.Value, $"minigame.ammosInMagazinePaths['{x.Key}']", count, true);
    }

    /// <summary>
    /// Covers magazines and ammo boxes; Finish throws if any rule failed.
    /// </summary>
    internal void Magazine(MagJson mag)
    {
        if (mag == null)
            throw new ConfigValidationException(new[] { "$: expected a JSON object, got null." });
        SpawnFrequency(mag.spawnFrequency);
        Require(Enum.IsDefined(typeof(MagazineKind), mag.type), "type", "expected regular, pseudo, or battery.");
        Require(mag.capacity > 0 && mag.capacity <= ushort.MaxValue, "capacity", "must be between 1 and 65535 (battery slots for battery magazines).");
        Ids(mag.ammoTypes, "ammoTypes", true);
        // A null array passes this check, because Ids above has already reported it.
        Require(mag.ammoTypes == null || mag.ammoTypes.Count <= 127, "ammoTypes", "cannot contain more than 127 ammo types.");
        Require(mag.magazineType != null, "magazineType", "an array is required; use [] for ammo boxes that cannot be inserted into guns.");
        Ids(mag.magazineType, "magazineType", false);
        Recipe(mag.craftable, mag.recipe);
        // Every magazine must have folder/item.png; the literal path never starts with COPY__, so
        // it always goes to the file check.
        Sprite("item", "item sprite", true);
        Sprite(mag.nonEmptySpritePath, "nonEmptySpritePath");
        Finish();
    }

    /// <summary>
    /// Rounds need only the spawn, recipe and craft-amount rules plus the item.png sprite.
    /// </summary>
    internal void Round(RoundJson round)
    {
        if (round == null)
            throw new ConfigValidationException(new[] { "$: expected a JSON object, got null." });
        SpawnFrequency(round.spawnFrequency);
        Recipe(round.craftable, round.recipe);
        Require(!round.craftable || round.craftAmount > 0, "craftAmount", "must be greater than zero when craftable is true.");
        Sprite("item", "item sprite", true);
        Finish();
    }
}
