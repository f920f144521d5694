/*
 * Adds terrain editing to the game: a hold-to-flatten brush while a pickaxe is equipped, two extra
 * build pieces placed in the hoe's piece table (a ramp from the player's feet to the aimed ground,
 * and a revert that clears terrain edits inside a circle), and an adjustable radius for hoe and
 * cultivator terrain pieces. Initialize binds config, caches reflected game members, builds hidden
 * preview line objects and installs Harmony hooks; Update is then called repeatedly to refresh
 * previews, read hotkeys and apply flattening. Direct edits write into TerrainComp's private
 * height and paint arrays, found by reflection, and then save the component and poke its
 * heightmap. Radius scaling changes a piece's TerrainOp and TerrainModifier radii for a single
 * TryPlacePiece call, records the old values in a PlacementScope, and the finalizer restores them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HeimToolzUnified
{
    /// <summary>
    /// Every member is static, so the Harmony hooks and Update share one set of state, and Active()
    /// gates both of them only after Initialize has finished.
    /// </summary>
    internal static class TerrainToolsNative
    {
        private enum TerrainShape { Square, Circle }
        /// <summary>
        /// None means no hoe or cultivator radius override applies; ToolKind returns it for any
        /// other item.
        /// </summary>
        private enum TerrainToolKind { None, Hoe, Cultivator }
        /// <summary>
        /// Dirt writes the dirt paint colour into each edited cell, while KeepExisting leaves the
        /// paint arrays untouched and changes height only.
        /// </summary>
        private enum GroundTextureMode { Dirt, KeepExisting }
        /// <summary>
        /// Records the level, raise, smooth and paint radii of a TerrainOp before scaling, so
        /// Restore can write the same four values back even for radii whose enable flag is off.
        /// Restore does nothing if the op or its settings have gone null.
        /// </summary>
        private sealed class TerrainOpSnapshot { internal TerrainOp Op; internal float Level, Raise, Smooth, Paint; internal TerrainOpSnapshot(TerrainOp op) { Op = op; Level = op.m_settings.m_levelRadius; Raise = op.m_settings.m_raiseRadius; Smooth = op.m_settings.m_smoothRadius; Paint = op.m_settings.m_paintRadius; } internal void Restore() { if (Op == null || Op.m_settings == null) return; Op.m_settings.m_levelRadius = Level; Op.m_settings.m_raiseRadius = Raise; Op.m_settings.m_smoothRadius = Smooth; Op.m_settings.m_paintRadius = Paint; } }
        /// <summary>
        /// Same idea as the TerrainOp snapshot, but a TerrainModifier has only level and smooth
        /// radii to record and restore.
        /// </summary>
        private sealed class TerrainModifierSnapshot { internal TerrainModifier Modifier; internal float Level, Smooth; internal TerrainModifierSnapshot(TerrainModifier modifier) { Modifier = modifier; Level = modifier.m_levelRadius; Smooth = modifier.m_smoothRadius; } internal void Restore() { if (Modifier == null) return; Modifier.m_levelRadius = Level; Modifier.m_smoothRadius = Smooth; } }
        /// <summary>
        /// Holds the snapshots for one placement call. Seen keeps instance IDs so that a component
        /// reached through both the piece prefab and the placement ghost is snapshotted and scaled
        /// once; a second snapshot would record values that were already scaled. Restore clears
        /// every list, so calling it again does nothing.
        /// </summary>
        private sealed class PlacementScope { internal readonly List<TerrainOpSnapshot> Ops = new List<TerrainOpSnapshot>(); internal readonly List<TerrainModifierSnapshot> Modifiers = new List<TerrainModifierSnapshot>(); internal readonly HashSet<int> Seen = new HashSet<int>(); internal void Restore() { for (int i = 0; i < Ops.Count; i++) Ops[i].Restore(); for (int i = 0; i < Modifiers.Count; i++) Modifiers[i].Restore(); Ops.Clear(); Modifiers.Clear(); Seen.Clear(); } }
        /// <summary>
        /// Flatten centres snap to a 1 m grid. A new flatten is triggered after the snapped centre
        /// moves at least 0.5 m, and only if at least 0.15 s of unscaled time has passed since the
        /// last one.
        /// </summary>
        private const float GridSize = 1f, ApplyMoveThreshold = 0.5f, ApplyInterval = 0.15f;
        /// <summary>
        /// The pieces are recognised by these game object names, with or without Unity's "(Clone)"
        /// suffix, as well as by reference.
        /// </summary>
        private const string RampPrefabName = "HeimToolz_TerrainRamp", RevertPrefabName = "HeimToolz_RevertOriginalTerrain";
        /// <summary>
        /// _updateErrorLogged makes ReportUpdateError write a warning only once per session.
        /// </summary>
        private static RuntimeHost _host; private static ConfigFile _config; private static bool _initialized, _updateErrorLogged;
        private static ConfigEntry<bool> _enabled, _gridMovement, _radiusEnabled, _rampGridSnap, _useMaxLimits;
        private static ConfigEntry<float> _size, _smoothness, _hoeRadius, _cultivatorRadius, _rampThickness, _rampAngle, _revertRadius;
        private static ConfigEntry<TerrainShape> _shape; private static ConfigEntry<GroundTextureMode> _texture;
        private static ConfigEntry<KeyboardShortcut> _radiusUp, _radiusDown, _flattenHold;
        /// <summary>
        /// The far-off starting position makes the first distance check in Update count as
        /// movement.
        /// </summary>
        private static Vector3 _lastApplyPos = new Vector3(999999F, 999999F, 999999F);
        /// <summary>
        /// A start time of -10 makes the interval check pass at once, and the -1 size and
        /// smoothness make the first comparison count as a settings change.
        /// </summary>
        private static float _lastApplyTime = -10F, _lastSize = -1F, _lastSmooth = -1F;
        private static bool _wasHolding, _radiusActive;
        private static TerrainShape _lastShape; private static GroundTextureMode _lastTexture;
        /// <summary>
        /// _radiusOriginal is the selected piece's largest enabled TerrainOp radius, _radiusTarget
        /// is the configured radius for the held tool, and _radiusPieceId identifies the piece
        /// these values belong to.
        /// </summary>
        private static float _radiusOriginal, _radiusTarget; private static int _radiusPieceId;
        private static TerrainToolKind _radiusKind = TerrainToolKind.None;
        /// <summary>
        /// Shared buffer for aim raycasts; RaycastNonAlloc fills it with at most 64 hits, and any
        /// further hits are dropped.
        /// </summary>
        private static readonly RaycastHit[] AimHits = new RaycastHit[64];
        /// <summary>
        /// Set by the placement prefix only when it actually scaled something. It is cleared by
        /// RestoreScope, which runs from the finalizer, at the start of the next prefix and at
        /// shutdown.
        /// </summary>
        private static PlacementScope _activeScope;
        /// <summary>
        /// These reflection handles stay null if the member cannot be found, and every use checks
        /// for that.
        /// </summary>
        private static FieldInfo _placementGhostField; private static MethodInfo _getRightItemMethod, _updatePiecesMethod;
        private static GameObject _rampPrefab, _revertPrefab;
        private static PieceTable _rampTable, _revertTable;
        private static Texture2D _rampIconTexture, _revertIconTexture;
        private static Sprite _rampIcon, _revertIcon;
        private static GameObject _flattenPreviewRoot, _rampPreviewRoot, _radiusPreviewRoot, _revertPreviewRoot;
        private static LineRenderer _flattenLine, _rampOutline, _rampCenter, _radiusLine, _revertLine;
        private static Material _flattenMaterial, _rampMaterial, _radiusMaterial, _revertMaterial;
        /// <summary>
        /// Valid flags say whether the stored ramp endpoints or revert centre come from this
        /// frame's aim. HideAllPreviews and each preview update clear them first.
        /// </summary>
        private static bool _rampValid, _revertValid;
        private static Vector3 _rampStart, _rampEnd, _revertCenter;
        /// <summary>
        /// Handles to TerrainComp's private heightmap, delta arrays, modified flags, paint mask and
        /// network view, used by the flatten, ramp and revert edits.
        /// </summary>
        private static FieldInfo _fieldHmap, _fieldLevelDelta, _fieldSmoothDelta, _fieldModifiedHeight, _fieldPaintMask, _fieldModifiedPaint, _fieldNview;
        private static MethodInfo _saveMethod;

        /// <summary>
        /// Returns without setting _initialized when the config file cannot be obtained, so a later
        /// call can try again. _initialized is set last, so the hooks installed just before stay
        /// inert through Active() until every step has run.
        /// </summary>
        internal static void Initialize(RuntimeHost host) { if (_initialized || host == null) return; _host = host; _config = host.GetToolsConfigFile(); if (_config == null) { host.ToolsLogWarning("Terrain Tools could not access the HeimToolz core ConfigFile."); return; } BindConfig(); CacheTerrainMembers(); CachePlayerMembers(); CreatePreviewObjects(); PatchPlayerPlacement(); PatchMovementControls(); _initialized = true; host.ToolsLogInfo("Terrain Tools loaded natively inside HeimToolz."); }
        /// <summary>
        /// All entries go in the "14 - Dig Deeper" section. The ranges are re-applied with
        /// Mathf.Clamp wherever the values are read, so code defaults and clamps also cover entries
        /// that are null. A failing save is ignored.
        /// </summary>
        private static void BindConfig() { _enabled = _config.Bind("14 - Dig Deeper", "Terrain Tools - Enabled", true, "Enable the advanced terrain toolset."); _size = _config.Bind("14 - Dig Deeper", "Terrain Tools - Flatten Size (m)", 10F, new ConfigDescription("Flatten width/diameter.", new AcceptableValueRange<float>(1F, 20F))); _smoothness = _config.Bind("14 - Dig Deeper", "Terrain Tools - Hardness / Smoothness", 35F, new ConfigDescription("0 = sharp edge, 100 = widest smooth blend.", new AcceptableValueRange<float>(0F, 100F))); _shape = _config.Bind("14 - Dig Deeper", "Terrain Tools - Shape", TerrainShape.Square, "Square or circular flatten area."); _texture = _config.Bind("14 - Dig Deeper", "Terrain Tools - Ground Texture", GroundTextureMode.Dirt, "Dirt paints changed terrain; KeepExisting changes height only."); _gridMovement = _config.Bind("14 - Dig Deeper", "Terrain Tools - 8 Direction Grid Movement", true, "Lock movement to world-grid N/NE/E/SE/S/SW/W/NW while flattening."); _radiusEnabled = _config.Bind("14 - Dig Deeper", "Terrain Tools - Hoe & Cultivator Radius", true, "Enable adjustable Hoe/Cultivator terrain radius."); _hoeRadius = _config.Bind("14 - Dig Deeper", "Terrain Tools - Hoe Radius (m)", 2F, new ConfigDescription("Hoe terrain radius.", new AcceptableValueRange<float>(2F, 20F))); _cultivatorRadius = _config.Bind("14 - Dig Deeper", "Terrain Tools - Cultivator Radius (m)", 2F, new ConfigDescription("Cultivator terrain radius.", new AcceptableValueRange<float>(2F, 20F))); _radiusUp = _config.Bind("14 - Dig Deeper", "Terrain Tools - Increase Radius Hotkey", new KeyboardShortcut(KeyCode.PageUp), "Increase active radius by 1 meter."); _radiusDown = _config.Bind("14 - Dig Deeper", "Terrain Tools - Decrease Radius Hotkey", new KeyboardShortcut(KeyCode.PageDown), "Decrease active radius by 1 meter."); _rampThickness = _config.Bind("14 - Dig Deeper", "Terrain Tools - Ramp Thickness (m)", 4F, new ConfigDescription("Terrain Ramp width.", new AcceptableValueRange<float>(1F, 20F))); _rampAngle = _config.Bind("14 - Dig Deeper", "Terrain Tools - Ramp Angle Lock (degrees)", 0F, new ConfigDescription("0 = free angle; positive value locks exact slope.", new AcceptableValueRange<float>(0F, 89F))); _rampGridSnap = _config.Bind("14 - Dig Deeper", "Terrain Tools - Ramp World Grid Snap", true, "Snap ramp start/end X/Z to the 1 meter world grid."); _revertRadius = _config.Bind("14 - Dig Deeper", "Terrain Tools - Revert Radius (m)", 5F, new ConfigDescription("Revert Original Terrain radius.", new AcceptableValueRange<float>(1F, 20F))); _flattenHold = _config.Bind("14 - Dig Deeper", "Terrain Tools - Flatten Hold", new KeyboardShortcut(KeyCode.Mouse1), "Hold with a pickaxe to flatten under the character."); _useMaxLimits = _config.Bind("14 - Dig Deeper", "Terrain Tools - Use Maximum Height/Depth", true, "Use HeimToolz Maximum Dig Depth / Maximum Raise Height for direct flatten/ramp edits."); try { _config.Save(); } catch { } }
        /// <summary>
        /// All of these must hold: setup has finished, the host exists, the host's core is on, the
        /// host's DigDeeperEnabled setting is on (true if unset), and this tool set's own switch is
        /// on.
        /// </summary>
        private static bool Active() { return _initialized && _host != null && RuntimeHost.ToolsCoreEnabledStatic() && _host.GetConfiguredBool("DigDeeperEnabled", true) && _enabled != null && _enabled.Value; }
        /// <summary>
        /// When the tool set is inactive or the player is missing or dead, all previews are hidden
        /// and the radius and hold state are reset. Otherwise the ramp, radius and revert previews
        /// are updated whatever item is held, while flattening needs a pickaxe. A flatten is
        /// applied on the first frame of holding, on any change to size, smoothness, shape or
        /// texture, or after the snapped centre moves 0.5 m once 0.15 s have passed. The target
        /// height is the ground under the player's unsnapped position. The last-apply values are
        /// recorded only when ApplyFlatten reports a change, so later checks compare against the
        /// last edit that succeeded.
        /// </summary>
        internal static void Update() { if (!_initialized) return; if (!Active()) { HideAllPreviews(); ResetRadiusState(); _wasHolding = false; return; } Player player = Player.m_localPlayer; if (player != null) EnsurePieces(player); if (player == null || player.IsDead() || ZoneSystem.instance == null) { HideAllPreviews(); ResetRadiusState(); _wasHolding = false; return; } UpdateRampPreview(player); UpdateRadiusPreview(player); UpdateRevertPreview(player); HandleRadius(player); ItemDrop.ItemData weapon = player.GetCurrentWeapon(); if (!IsPickaxe(weapon)) { _wasHolding = false; SetVisible(_flattenPreviewRoot, false); return; } float size = Mathf.Clamp(_size != null ? _size.Value : 10F, 1F, 20F), smooth = Mathf.Clamp(_smoothness != null ? _smoothness.Value : 35F, 0F, 100F); TerrainShape shape = _shape != null ? _shape.Value : TerrainShape.Square; GroundTextureMode texture = _texture != null ? _texture.Value : GroundTextureMode.Dirt; Vector3 p = player.transform.position; Vector3 center = GetSnappedCenter(p); UpdateFlattenPreview(center, size, shape); KeyboardShortcut hold = _flattenHold != null ? _flattenHold.Value : new KeyboardShortcut(KeyCode.Mouse1); if (!ShortcutIsHeld(hold)) { _wasHolding = false; return; } bool pressed = !_wasHolding; bool moved = HorizontalDistance(center, _lastApplyPos) >= ApplyMoveThreshold; bool changed = Mathf.Abs(size - _lastSize) > 0.01F || Mathf.Abs(smooth - _lastSmooth) > 0.01F || shape != _lastShape || texture != _lastTexture; bool intervalReady = Time.unscaledTime - _lastApplyTime >= ApplyInterval; _wasHolding = true; if (pressed || changed || (moved && intervalReady)) { float ground = ZoneSystem.instance.GetGroundHeight(p); if (ApplyFlatten(center, ground, size, smooth, shape, texture)) { _lastApplyPos = center; _lastSize = size; _lastSmooth = smooth; _lastShape = shape; _lastTexture = texture; _lastApplyTime = Time.unscaledTime; } } }
        /// <summary>
        /// Only the first error is logged and later ones are dropped silently. Failures while
        /// logging are swallowed as well.
        /// </summary>
        internal static void ReportUpdateError(Exception ex) { if (_updateErrorLogged) return; _updateErrorLogged = true; try { if (_host != null) _host.ToolsLogWarning("Terrain Tools update isolated after error: " + ex.Message); } catch { } }
        /// <summary>
        /// The borrowed radii are restored before the pieces and previews are destroyed. Clearing
        /// _initialized makes Active() false, so the hooks return early from then on.
        /// </summary>
        internal static void Shutdown() { if (!_initialized) return; try { RestoreScope(); } catch { } RemovePieces(); DestroyPreviews(); _initialized = false; _host = null; _config = null; }
        /// <summary>
        /// m_placementGhost and GetRightItem are looked up on any binding, public or not.
        /// UpdateAvailablePiecesList is looked up through Harmony's AccessTools.
        /// </summary>
        private static void CachePlayerMembers() { BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic; _placementGhostField = typeof(Player).GetField("m_placementGhost", flags); _getRightItemMethod = typeof(Humanoid).GetMethod("GetRightItem", flags); _updatePiecesMethod = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList"); }
        /// <summary>
        /// Only Save(bool) is bound, because Save is invoked later with a single false argument.
        /// Each edit method calls this again before touching terrain.
        /// </summary>
        private static void CacheTerrainMembers() { _fieldHmap = AccessTools.Field(typeof(TerrainComp), "m_hmap"); _fieldLevelDelta = AccessTools.Field(typeof(TerrainComp), "m_levelDelta"); _fieldSmoothDelta = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta"); _fieldModifiedHeight = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight"); _fieldPaintMask = AccessTools.Field(typeof(TerrainComp), "m_paintMask"); _fieldModifiedPaint = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint"); _fieldNview = AccessTools.Field(typeof(TerrainComp), "m_nview"); _saveMethod = AccessTools.Method(typeof(TerrainComp), "Save", new Type[] { typeof(bool) }); }
        /// <summary>
        /// Lowest allowed level delta. With limits on it is minus the larger of 8 and the host's
        /// DigDepth, so a DigDepth of 20 gives -20 and a DigDepth of 5 still gives -8. With limits
        /// off it is -8.
        /// </summary>
        private static float MinDelta() { return _useMaxLimits != null && _useMaxLimits.Value && _host != null ? -Mathf.Max(8F, _host.GetConfiguredFloat("DigDepth", 8F)) : -8F; }
        /// <summary>
        /// Highest allowed level delta, built the same way from RaiseHeight: a RaiseHeight of 12
        /// gives 12, and anything below 8 gives 8.
        /// </summary>
        private static float MaxDelta() { return _useMaxLimits != null && _useMaxLimits.Value && _host != null ? Mathf.Max(8F, _host.GetConfiguredFloat("RaiseHeight", 8F)) : 8F; }
        /// <summary>
        /// The half extent is clamped to 0.5–10 m, and the blend band is half × 0.5 ×
        /// smoothness/100. The loop visits all (w+1)² vertices, placing vertex ix at origin.x + (ix
        /// − w/2) × scale. A vertex is in range up to half + scale/2 + 0.05; its blend factor is a
        /// smoothstep of (half − dist)/blend. For example, size 10 and smoothness 35 give half 5
        /// and blend 0.875, and a vertex at 4.5 m gets t ≈ 0.571 and a factor ≈ 0.61. Any pending
        /// smooth delta is folded into the level delta and zeroed, and the sum is clamped to the
        /// dig/raise limits.
        /// </summary>
        private static bool ApplyFlatten(Vector3 center, float targetHeight, float size, float smoothPercent, TerrainShape shape, GroundTextureMode texture) { try { CacheTerrainMembers(); float half = Mathf.Clamp(size * 0.5F, 0.5F, 10F), blend = half * 0.5F * Mathf.Clamp01(smoothPercent / 100F); HashSet<TerrainComp> comps = CollectCompilers(center, half); bool changed = false; float min = MinDelta(), max = MaxDelta(); foreach (TerrainComp c in comps) { if (c == null) continue; Claim(c); Heightmap hm = GetField<Heightmap>(_fieldHmap, c); float[] level = GetField<float[]>(_fieldLevelDelta, c), smooth = GetField<float[]>(_fieldSmoothDelta, c); bool[] modified = GetField<bool[]>(_fieldModifiedHeight, c); Color[] paint = GetField<Color[]>(_fieldPaintMask, c); bool[] mp = GetField<bool[]>(_fieldModifiedPaint, c); if (hm == null || level == null || smooth == null || modified == null) continue; int w = hm.m_width, o = w / 2; float scale = hm.m_scale; Vector3 origin = hm.transform.position; bool compChanged = false; for (int iy = 0; iy <= w; iy++) { for (int ix = 0; ix <= w; ix++) { float wx = origin.x + (ix - o) * scale, wz = origin.z + (iy - o) * scale; float dx = wx - center.x, dz = wz - center.z; float dist = shape == TerrainShape.Square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz); if (dist > half + scale * 0.5F + 0.05F) continue; int idx = iy * (w + 1) + ix; if (idx < 0 || idx >= level.Length || idx >= smooth.Length || idx >= modified.Length) continue; float original = hm.GetHeight(ix, iy), blendFactor = 1F; if (blend > 0.001F) { blendFactor = Mathf.Clamp01((half - dist) / blend); blendFactor = blendFactor * blendFactor * (3F - 2F * blendFactor); } float targetActual = Mathf.Lerp(original, targetHeight, blendFactor), newDelta = targetActual - original + smooth[idx]; smooth[idx] = 0F; level[idx] = Mathf.Clamp(level[idx] + newDelta, min, max); modified[idx] = true; PaintDirtIfNeeded(hm, paint, mp, ix, iy, w, texture); compChanged = true; changed = true; } } if (compChanged) { Save(c); hm.Poke(false); } } if (changed && ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(center, half + 2F); return changed; } catch (Exception ex) { LogWarning("Flatten failed: " + ex.Message); return false; } }
        /// <summary>
        /// Builds a unit direction (ux, uz) from start to end and its left normal (nx, nz). A
        /// vertex counts when its projection along the line lies in [0, length] and its side
        /// distance is within halfWidth + scale/4. Its height comes from lerping start.y to end.y
        /// by along/length. For start (0,10,0), end (8,14,0) and a vertex at x=2, z=1: along is 2,
        /// side is 1 and the ramp height is 11. Edits shorter than 0.1 m return false, and the
        /// search area adds 4 m beyond half the length plus the half width.
        /// </summary>
        private static bool ApplyRamp(Vector3 start, Vector3 end, float halfWidth, float smoothPercent, GroundTextureMode texture) { try { CacheTerrainMembers(); float dx = end.x - start.x, dz = end.z - start.z, lenSq = dx * dx + dz * dz; if (lenSq < 0.01F) return false; float length = Mathf.Sqrt(lenSq), ux = dx / length, uz = dz / length, nx = -uz, nz = ux; Vector3 center = new Vector3((start.x + end.x) * 0.5F, (start.y + end.y) * 0.5F, (start.z + end.z) * 0.5F); float half = length * 0.5F + halfWidth + 4F; float blend = halfWidth * 0.5F * Mathf.Clamp01(smoothPercent / 100F); HashSet<TerrainComp> comps = CollectCompilers(center, half); bool changed = false; float min = MinDelta(), max = MaxDelta(); foreach (TerrainComp c in comps) { if (c == null) continue; Claim(c); Heightmap hm = GetField<Heightmap>(_fieldHmap, c); float[] level = GetField<float[]>(_fieldLevelDelta, c), smooth = GetField<float[]>(_fieldSmoothDelta, c); bool[] modified = GetField<bool[]>(_fieldModifiedHeight, c); Color[] paint = GetField<Color[]>(_fieldPaintMask, c); bool[] mp = GetField<bool[]>(_fieldModifiedPaint, c); if (hm == null || level == null || smooth == null || modified == null) continue; int w = hm.m_width, o = w / 2; float scale = hm.m_scale; Vector3 origin = hm.transform.position; bool compChanged = false; for (int iy = 0; iy <= w; iy++) { for (int ix = 0; ix <= w; ix++) { float wx = origin.x + (ix - o) * scale, wz = origin.z + (iy - o) * scale; float vx = wx - start.x, vz = wz - start.z; float along = vx * ux + vz * uz; if (along < 0F || along > length) continue; float side = Mathf.Abs(vx * nx + vz * nz); if (side > halfWidth + scale * 0.25F) continue; int idx = iy * (w + 1) + ix; if (idx < 0 || idx >= level.Length || idx >= smooth.Length || idx >= modified.Length) continue; float blendFactor = 1F; if (blend > 0.001F) { blendFactor = Mathf.Clamp01((halfWidth - side) / blend); blendFactor = blendFactor * blendFactor * (3F - 2F * blendFactor); } float rampHeight = Mathf.Lerp(start.y, end.y, Mathf.Clamp01(along / length)), original = hm.GetHeight(ix, iy), newDelta = Mathf.Lerp(original, rampHeight, blendFactor) - original + smooth[idx]; smooth[idx] = 0F; level[idx] = Mathf.Clamp(level[idx] + newDelta, min, max); modified[idx] = true; PaintDirtIfNeeded(hm, paint, mp, ix, iy, w, texture); compChanged = true; changed = true; } } if (compChanged) { Save(c); hm.Poke(false); } } if (changed && ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(center, half); return changed; } catch (Exception ex) { LogWarning("Ramp failed: " + ex.Message); return false; } }
        /// <summary>
        /// The paint mask has one cell per quad, w×w, indexed y×w+x, so vertices on the last row
        /// and column are skipped. The dirt colour keeps the cell's current alpha, read from the
        /// heightmap, or from the array if that read throws.
        /// </summary>
        private static void PaintDirtIfNeeded(Heightmap h, Color[] paint, bool[] mp, int x, int y, int w, GroundTextureMode texture) { if (texture != GroundTextureMode.Dirt || paint == null || mp == null || x >= w || y >= w) return; int i = y * w + x; if (i < 0 || i >= paint.Length || i >= mp.Length) return; Color c = Heightmap.m_paintMaskDirt; try { c.a = h.GetPaintMask(x, y).a; } catch { c.a = paint[i].a; } paint[i] = c; mp[i] = true; }
        /// <summary>
        /// Clears the level and smooth deltas and the modified flags for every vertex within the
        /// circle. It also resets painted cells to the "nothing" colour while keeping their alpha.
        /// The return value counts only vertices that had a height edit; a component is saved if it
        /// had such a vertex or a painted cell. Exceptions are not caught here.
        /// </summary>
        private static int Revert(Vector3 center, float radius) { CacheTerrainMembers(); HashSet<TerrainComp> comps = CollectCompilers(center, radius + 4F); int changed = 0; foreach (TerrainComp c in comps) { if (c == null) continue; Claim(c); Heightmap hm = GetField<Heightmap>(_fieldHmap, c); float[] level = GetField<float[]>(_fieldLevelDelta, c), smooth = GetField<float[]>(_fieldSmoothDelta, c); bool[] modified = GetField<bool[]>(_fieldModifiedHeight, c); Color[] paint = GetField<Color[]>(_fieldPaintMask, c); bool[] mp = GetField<bool[]>(_fieldModifiedPaint, c); if (hm == null || level == null || smooth == null || modified == null) continue; int w = hm.m_width, o = w / 2; float scale = hm.m_scale; Vector3 origin = hm.transform.position; bool compChanged = false; for (int iy = 0; iy <= w; iy++) { for (int ix = 0; ix <= w; ix++) { float wx = origin.x + (ix - o) * scale, wz = origin.z + (iy - o) * scale; float dx = wx - center.x, dz = wz - center.z; if (dx * dx + dz * dz > radius * radius) continue; int idx = iy * (w + 1) + ix; if (idx < 0 || idx >= level.Length || idx >= smooth.Length || idx >= modified.Length) continue; if (modified[idx] || Mathf.Abs(level[idx]) > 0.0001F || Mathf.Abs(smooth[idx]) > 0.0001F) { changed++; compChanged = true; } level[idx] = 0F; smooth[idx] = 0F; modified[idx] = false; if (paint != null && mp != null && ix < w && iy < w) { int pi = iy * w + ix; if (pi >= 0 && pi < paint.Length && pi < mp.Length) { if (mp[pi]) compChanged = true; Color clearedPaint = Heightmap.m_paintMaskNothing; try { clearedPaint.a = hm.GetPaintMask(ix, iy).a; } catch { } paint[pi] = clearedPaint; mp[pi] = false; } } } } if (compChanged) { Save(c); hm.Poke(false); } } if (changed > 0 && ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(center, radius + 2F); return changed; }
        /// <summary>
        /// Samples the square from center − (half+4) to center + (half+4) every 8 m, plus the
        /// centre itself; the set drops repeats. For half = 5 the offsets are −9, −1 and 7 on each
        /// axis, giving 9 samples plus the centre.
        /// </summary>
        private static HashSet<TerrainComp> CollectCompilers(Vector3 center, float half) { HashSet<TerrainComp> result = new HashSet<TerrainComp>(); float start = -half - 4F, end = half + 4F; for (float ox = start; ox <= end; ox += 8F) for (float oz = start; oz <= end; oz += 8F) { Vector3 p = new Vector3(center.x + ox, center.y, center.z + oz); TerrainComp c = GetCompiler(p); if (c != null) result.Add(c); } TerrainComp central = GetCompiler(center); if (central != null) result.Add(central); return result; }
        /// <summary>
        /// Prefers an existing compiler at the point and otherwise creates one through the
        /// heightmap there. Returns null where there is no heightmap.
        /// </summary>
        private static TerrainComp GetCompiler(Vector3 p) { TerrainComp c = TerrainComp.FindTerrainCompiler(p); if (c != null) return c; Heightmap h = Heightmap.FindHeightmap(p); return h != null ? h.GetAndCreateTerrainCompiler() : null; }
        /// <summary>
        /// Takes network ownership of the component's view before it is edited, when that view is
        /// valid and owned elsewhere. Reflection or network errors are ignored.
        /// </summary>
        private static void Claim(TerrainComp c) { if (c == null || _fieldNview == null) return; try { ZNetView nv = _fieldNview.GetValue(c) as ZNetView; if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership(); } catch { } }
        /// <summary>
        /// Calls the private Save(false) through reflection and swallows any error, so a failed
        /// save does not stop the edit loop.
        /// </summary>
        private static void Save(TerrainComp c) { try { if (c != null && _saveMethod != null) _saveMethod.Invoke(c, new object[] { false }); } catch { } }
        /// <summary>
        /// Returns null if the field handle or instance is missing, if the value is of another
        /// type, or if reading it throws.
        /// </summary>
        private static T GetField<T>(FieldInfo f, object o) where T : class { try { return f != null && o != null ? f.GetValue(o) as T : null; } catch { return null; } }

        /// <summary>
        /// The prefix is given first priority, and a finalizer is added because finalizers run even
        /// when TryPlacePiece throws, so scaled radii are restored either way.
        /// </summary>
        private static void PatchPlayerPlacement() { try { MethodInfo original = AccessTools.Method(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) }), prefix = AccessTools.Method(typeof(TerrainToolsNative), "TryPlacePiecePrefix"), finalizer = AccessTools.Method(typeof(TerrainToolsNative), "TryPlacePieceFinalizer"); if (original == null || prefix == null || finalizer == null) { LogWarning("Could not hook Player.TryPlacePiece."); return; } RuntimeHost.HarmonyInstance.Patch(original, prefix: new HarmonyMethod(prefix) { priority = Priority.First }, finalizer: new HarmonyMethod(finalizer)); } catch (Exception ex) { LogWarning("Placement hook failed: " + ex.Message); } }
        /// <summary>
        /// Runs first among prefixes. It first undoes any scaling left from an earlier call. Ramp
        /// and revert pieces return false to skip the original placement and report their own
        /// result through __result, which is false while the tool set is off. For hoe and
        /// cultivator pieces, both the piece prefab and the live ghost are scaled to the target
        /// radius. The snapshot scope is kept only if something was scaled, and the finalizer
        /// restores it after placement.
        /// </summary>
        private static bool TryPlacePiecePrefix(Player __instance, Piece piece, ref bool __result) { RestoreScope(); if (__instance == null || __instance != Player.m_localPlayer || piece == null) return true; if (IsRampPiece(piece)) { __result = Active() && ApplyRampFromCursor(__instance); return false; } if (IsRevertPiece(piece)) { __result = Active() && ApplyRevertFromCursor(__instance); return false; } if (!Active() || _radiusEnabled == null || !_radiusEnabled.Value || !_radiusActive || _radiusKind == TerrainToolKind.None) return true; float target = Mathf.Clamp(_radiusTarget, 2F, 20F); PlacementScope scope = new PlacementScope(); ScalePlacement(piece.gameObject, target, scope); GameObject ghost = GetPlacementGhost(__instance); if (ghost != null) ScalePlacement(ghost, target, scope); if (scope.Ops.Count > 0 || scope.Modifiers.Count > 0) _activeScope = scope; return true; }
        /// <summary>
        /// Returning the exception unchanged lets Harmony rethrow it, or pass null on when the call
        /// succeeded.
        /// </summary>
        private static Exception TryPlacePieceFinalizer(Exception __exception) { RestoreScope(); return __exception; }
        /// <summary>
        /// The finally block clears the scope even if a restore throws, so the same snapshots are
        /// never applied twice.
        /// </summary>
        private static void RestoreScope() { if (_activeScope == null) return; try { _activeScope.Restore(); } finally { _activeScope = null; } }
        /// <summary>
        /// The scale factor is target / old largest radius, and inactive children are included. For
        /// an op with level radius 2 and smooth radius 3 and a target of 6, the factor is 2, giving
        /// 4 and 6. A snapshot is taken just before each component is changed, and components with
        /// no usable radius are left alone.
        /// </summary>
        private static void ScalePlacement(GameObject root, float target, PlacementScope scope) { if (root == null || scope == null) return; TerrainOp[] ops = root.GetComponentsInChildren<TerrainOp>(true); for (int i = 0; i < ops.Length; i++) { TerrainOp op = ops[i]; if (op == null || !scope.Seen.Add(op.GetInstanceID())) continue; float oldMax; if (!TryMaxRadius(op, out oldMax) || oldMax <= 0.001F) continue; scope.Ops.Add(new TerrainOpSnapshot(op)); ScaleTerrainOp(op, target / oldMax); } TerrainModifier[] mods = root.GetComponentsInChildren<TerrainModifier>(true); for (int i = 0; i < mods.Length; i++) { TerrainModifier m = mods[i]; if (m == null || !scope.Seen.Add(m.GetInstanceID())) continue; float oldMax = ModifierMax(m); if (oldMax <= 0.001F) continue; scope.Modifiers.Add(new TerrainModifierSnapshot(m)); ScaleModifier(m, target / oldMax); } }
        /// <summary>
        /// Takes the largest radius among the enabled operations only. It fails when there are no
        /// settings or the largest radius is 0.001 or less.
        /// </summary>
        private static bool TryMaxRadius(TerrainOp op, out float max) { max = 0F; if (op == null || op.m_settings == null) return false; if (op.m_settings.m_level) max = Mathf.Max(max, op.m_settings.m_levelRadius); if (op.m_settings.m_raise) max = Mathf.Max(max, op.m_settings.m_raiseRadius); if (op.m_settings.m_smooth) max = Mathf.Max(max, op.m_settings.m_smoothRadius); if (op.m_settings.m_paintCleared) max = Mathf.Max(max, op.m_settings.m_paintRadius); return max > 0.001F; }
        /// <summary>
        /// The factor is floored at 0.01, and each enabled radius is clamped to 0.5–20 m after
        /// scaling, so the result may not match the target exactly.
        /// </summary>
        private static void ScaleTerrainOp(TerrainOp op, float s) { if (op == null || op.m_settings == null) return; s = Mathf.Max(0.01F, s); if (op.m_settings.m_level) op.m_settings.m_levelRadius = Mathf.Clamp(op.m_settings.m_levelRadius * s, 0.5F, 20F); if (op.m_settings.m_raise) op.m_settings.m_raiseRadius = Mathf.Clamp(op.m_settings.m_raiseRadius * s, 0.5F, 20F); if (op.m_settings.m_smooth) op.m_settings.m_smoothRadius = Mathf.Clamp(op.m_settings.m_smoothRadius * s, 0.5F, 20F); if (op.m_settings.m_paintCleared) op.m_settings.m_paintRadius = Mathf.Clamp(op.m_settings.m_paintRadius * s, 0.5F, 20F); }
        /// <summary>
        /// Uses the largest of the enabled level and smooth radii; 0 means the modifier is skipped.
        /// </summary>
        private static float ModifierMax(TerrainModifier m) { float max = 0F; if (m == null) return max; if (m.m_level) max = Mathf.Max(max, m.m_levelRadius); if (m.m_smooth) max = Mathf.Max(max, m.m_smoothRadius); return max; }
        /// <summary>
        /// Same scaling rule as for TerrainOp, applied to the two modifier radii.
        /// </summary>
        private static void ScaleModifier(TerrainModifier m, float s) { if (m == null) return; s = Mathf.Max(0.01F, s); if (m.m_level) m.m_levelRadius = Mathf.Clamp(m.m_levelRadius * s, 0.5F, 20F); if (m.m_smooth) m.m_smoothRadius = Mathf.Clamp(m.m_smoothRadius * s, 0.5F, 20F); }

        /// <summary>
        /// Radius mode applies only in place mode, with a selected piece that has a TerrainOp, and
        /// while a hoe or cultivator is held. Any other case resets the state. The tracked piece,
        /// tool and original radius are re-recorded whenever one of them differs. Up and down
        /// pressed in the same frame cancel out. Each step adds or removes 1 m within 2–20 m and is
        /// stored in that tool's config entry, so a hoe at 20 stays at 20.
        /// </summary>
        private static void HandleRadius(Player player) { if (_radiusEnabled == null || !_radiusEnabled.Value || player == null || !player.InPlaceMode()) { ResetRadiusState(); return; } Piece piece = null; try { piece = player.GetSelectedPiece(); } catch { } if (piece == null || IsRampPiece(piece) || IsRevertPiece(piece)) { ResetRadiusState(); return; } TerrainOp op = piece.GetComponent<TerrainOp>(); if (op == null) { ResetRadiusState(); return; } TerrainToolKind kind = ToolKind(GetEquippedTool(player)); if (kind == TerrainToolKind.None) { ResetRadiusState(); return; } float max; if (!TryMaxRadius(op, out max)) { ResetRadiusState(); return; } int id = piece.GetInstanceID(); if (!_radiusActive || _radiusPieceId != id || _radiusKind != kind || Mathf.Abs(_radiusOriginal - max) > 0.001F) { _radiusActive = true; _radiusPieceId = id; _radiusKind = kind; _radiusOriginal = max; } bool up = _radiusUp != null && ShortcutIsDown(_radiusUp.Value), down = _radiusDown != null && ShortcutIsDown(_radiusDown.Value); if (up != down) { float r = Mathf.Clamp(GetRadius(kind) + (up ? 1F : -1F), 2F, 20F); SetRadius(kind, r); player.Message(MessageHud.MessageType.Center, (kind == TerrainToolKind.Hoe ? "Hoe Radius: " : "Cultivator Radius: ") + r.ToString("0") + " m"); } _radiusTarget = GetRadius(kind); }
        private static void ResetRadiusState() { _radiusActive = false; _radiusOriginal = 0F; _radiusTarget = 0F; _radiusPieceId = 0; _radiusKind = TerrainToolKind.None; }
        /// <summary>
        /// Cultivator and hoe each read their own entry clamped to 2–20 m; any other kind gives 2.
        /// </summary>
        private static float GetRadius(TerrainToolKind k) { return k == TerrainToolKind.Cultivator ? Mathf.Clamp(_cultivatorRadius != null ? _cultivatorRadius.Value : 2F, 2F, 20F) : k == TerrainToolKind.Hoe ? Mathf.Clamp(_hoeRadius != null ? _hoeRadius.Value : 2F, 2F, 20F) : 2F; }
        /// <summary>
        /// Writes the clamped value back into the matching config entry; for None nothing is
        /// stored.
        /// </summary>
        private static void SetRadius(TerrainToolKind k, float r) { r = Mathf.Clamp(r, 2F, 20F); if (k == TerrainToolKind.Hoe && _hoeRadius != null) _hoeRadius.Value = r; else if (k == TerrainToolKind.Cultivator && _cultivatorRadius != null) _cultivatorRadius.Value = r; }
        /// <summary>
        /// Prefers the right-hand item from the reflected GetRightItem, then falls back to the
        /// current weapon when that is null or fails.
        /// </summary>
        private static ItemDrop.ItemData GetEquippedTool(Player p) { if (p == null) return null; try { if (_getRightItemMethod != null) { ItemDrop.ItemData item = _getRightItemMethod.Invoke(p, null) as ItemDrop.ItemData; if (item != null) return item; } } catch { } try { return p.GetCurrentWeapon(); } catch { return null; } }
        /// <summary>
        /// Matches "cultivator" before "hoe" against the drop prefab name, the shared item name and
        /// the build piece table name. A name containing both words therefore counts as a
        /// cultivator.
        /// </summary>
        private static TerrainToolKind ToolKind(ItemDrop.ItemData i) { if (i == null || i.m_shared == null) return TerrainToolKind.None; string prefab = "", name = i.m_shared.m_name ?? "", pieces = ""; try { if (i.m_dropPrefab != null) prefab = i.m_dropPrefab.name ?? ""; } catch { } try { if (i.m_shared.m_buildPieces != null) pieces = i.m_shared.m_buildPieces.name ?? ""; } catch { } if (Has(prefab, "cultivator") || Has(name, "cultivator") || Has(pieces, "cultivator")) return TerrainToolKind.Cultivator; if (Has(prefab, "hoe") || Has(name, "hoe") || Has(pieces, "hoe")) return TerrainToolKind.Hoe; return TerrainToolKind.None; }
        /// <summary>
        /// Case-insensitive substring test; an empty or null haystack never matches.
        /// </summary>
        private static bool Has(string a, string b) { return !string.IsNullOrEmpty(a) && a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// Patches every SetControls overload that has a Vector3 parameter named movedir, so the
        /// prefix can bind it by name, and logs how many were patched. A single failed patch is
        /// skipped.
        /// </summary>
        private static void PatchMovementControls() { try { MethodInfo prefix = AccessTools.Method(typeof(TerrainToolsNative), "SetControlsPrefix"); MethodInfo[] methods = typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); int count = 0; for (int i = 0; i < methods.Length; i++) { MethodInfo m = methods[i]; if (m == null || m.Name != "SetControls") continue; ParameterInfo[] ps = m.GetParameters(); bool hasMove = false; for (int j = 0; j < ps.Length; j++) if (ps[j].Name == "movedir" && ps[j].ParameterType == typeof(Vector3)) { hasMove = true; break; } if (!hasMove) continue; try { RuntimeHost.HarmonyInstance.Patch(m, prefix: new HarmonyMethod(prefix)); count++; } catch { } } LogInfo("Terrain Tools grid movement hooks: " + count); } catch (Exception ex) { LogWarning("Grid movement hook failed: " + ex.Message); } }
        /// <summary>
        /// While a pickaxe is held with the flatten key down, the local input is turned into a
        /// world direction using the flattened look direction. It is snapped to the nearest 45°
        /// from world +Z and turned back into local axes, keeping the input's length capped at 1.
        /// Looking 30° east of north and pushing straight forward gives 30°, which rounds to 45°,
        /// so the player moves northeast.
        /// </summary>
        private static void SetControlsPrefix(Player __instance, ref Vector3 movedir) { if (!Active() || _gridMovement == null || !_gridMovement.Value || __instance == null || __instance != Player.m_localPlayer || !IsPickaxe(__instance.GetCurrentWeapon())) return; KeyboardShortcut hold = _flattenHold != null ? _flattenHold.Value : new KeyboardShortcut(KeyCode.Mouse1); if (!ShortcutIsHeld(hold)) return; float mag = Mathf.Clamp01(new Vector2(movedir.x, movedir.z).magnitude); if (mag < 0.001F) return; Vector3 forward = __instance.GetLookDir(); forward.y = 0F; if (forward.sqrMagnitude < 0.001F) { forward = __instance.transform.forward; forward.y = 0F; } forward.Normalize(); Vector3 right = Vector3.Cross(Vector3.up, forward); right.Normalize(); Vector3 dir = forward * movedir.z + right * movedir.x; dir.y = 0F; if (dir.sqrMagnitude < 0.001F) return; dir.Normalize(); float angle = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, snapped = Mathf.Round(angle / 45F) * 45F, ar = snapped * Mathf.Deg2Rad; Vector3 snap = new Vector3(Mathf.Sin(ar), 0F, Mathf.Cos(ar)) * mag; movedir.x = Vector3.Dot(snap, right); movedir.z = Vector3.Dot(snap, forward); movedir.y = 0F; }
        /// <summary>
        /// Checks the item's skill type first, and uses pickaxe damage above zero only if that
        /// check throws.
        /// </summary>
        private static bool IsPickaxe(ItemDrop.ItemData i) { if (i == null || i.m_shared == null) return false; try { return i.m_shared.m_skillType == Skills.SkillType.Pickaxes; } catch { try { return i.GetDamage().m_pickaxe > 0F; } catch { return false; } } }
        /// <summary>
        /// True only on the frame the main key goes down while every modifier is held. Keys outside
        /// the shortcut are not checked, and None as the main key never fires.
        /// </summary>
        private static bool ShortcutIsDown(KeyboardShortcut s) { if (s.MainKey == KeyCode.None || !Input.GetKeyDown(s.MainKey)) return false; foreach (KeyCode m in s.Modifiers) if (!Input.GetKey(m)) return false; return true; }
        /// <summary>
        /// Same test as ShortcutIsDown but true on every frame the main key is held.
        /// </summary>
        private static bool ShortcutIsHeld(KeyboardShortcut s) { if (s.MainKey == KeyCode.None || !Input.GetKey(s.MainKey)) return false; foreach (KeyCode m in s.Modifiers) if (!Input.GetKey(m)) return false; return true; }
        /// <summary>
        /// Rounds X and Z to the nearest grid step and keeps Y, so (12.4, y, −3.6) becomes (12, y,
        /// −4).
        /// </summary>
        private static Vector3 GetSnappedCenter(Vector3 p) { return new Vector3(Mathf.Round(p.x / GridSize) * GridSize, p.y, Mathf.Round(p.z / GridSize) * GridSize); }
        private static float HorizontalDistance(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
        /// <summary>
        /// Reads the player's private ghost object; returns null if the field is missing or the
        /// read fails.
        /// </summary>
        private static GameObject GetPlacementGhost(Player p) { try { return p != null && _placementGhostField != null ? _placementGhostField.GetValue(p) as GameObject : null; } catch { return null; } }
        /// <summary>
        /// Follows the same conditions as HandleRadius and also needs a live ghost. The circle is
        /// drawn at the ghost's position with the configured radius, not with the radius currently
        /// on the piece.
        /// </summary>
        private static void UpdateRadiusPreview(Player p) { if (_radiusEnabled == null || !_radiusEnabled.Value || p == null || !p.InPlaceMode()) { SetVisible(_radiusPreviewRoot, false); return; } Piece piece = null; try { piece = p.GetSelectedPiece(); } catch { } if (piece == null || IsRampPiece(piece) || IsRevertPiece(piece) || piece.GetComponent<TerrainOp>() == null) { SetVisible(_radiusPreviewRoot, false); return; } TerrainToolKind k = ToolKind(GetEquippedTool(p)); if (k == TerrainToolKind.None) { SetVisible(_radiusPreviewRoot, false); return; } GameObject ghost = GetPlacementGhost(p); if (ghost == null) { SetVisible(_radiusPreviewRoot, false); return; } EnsureRadiusPreview(); SetCircle(_radiusLine, ghost.transform.position, GetRadius(k)); SetVisible(_radiusPreviewRoot, true); }
        /// <summary>
        /// Uses the hoe item's piece table. Each piece prefab is created once, the ramp is
        /// appended, and the revert piece is inserted right after the ramp, or at the end. The
        /// Contains checks keep the repeated calls from Update from adding duplicates. The player's
        /// available piece list is refreshed only when the table actually changed.
        /// </summary>
        private static void EnsurePieces(Player p) { if (ObjectDB.instance == null || p == null) return; GameObject prefab = ObjectDB.instance.GetItemPrefab("Hoe"); if (prefab == null) return; ItemDrop drop = prefab.GetComponent<ItemDrop>(); if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || drop.m_itemData.m_shared.m_buildPieces == null) return; PieceTable table = drop.m_itemData.m_shared.m_buildPieces; GameObject levelSource = FindLevelSource(table); bool changed = false; if (_rampPrefab == null) _rampPrefab = CreateToolPiece(levelSource, RampPrefabName, "Terrain Ramp", "Creates a terrain ramp from your feet to the cursor.", true); if (_revertPrefab == null) _revertPrefab = CreateToolPiece(levelSource, RevertPrefabName, "Revert Original Terrain", "Restores terrain modifications inside the selected radius.", false); if (_rampPrefab != null && !table.m_pieces.Contains(_rampPrefab)) { table.m_pieces.Add(_rampPrefab); changed = true; } if (_revertPrefab != null && !table.m_pieces.Contains(_revertPrefab)) { int ri = _rampPrefab != null ? table.m_pieces.IndexOf(_rampPrefab) : -1; table.m_pieces.Insert(ri >= 0 ? ri + 1 : table.m_pieces.Count, _revertPrefab); changed = true; } _rampTable = table; _revertTable = table; if (changed && _updatePiecesMethod != null) { try { _updatePiecesMethod.Invoke(p, null); } catch { } } }
        /// <summary>
        /// Picks the first TerrainOp piece whose object name contains "mud_road" or whose piece
        /// name contains "level". Otherwise it falls back to the first TerrainOp piece, and returns
        /// null if there is none.
        /// </summary>
        private static GameObject FindLevelSource(PieceTable t) { if (t == null || t.m_pieces == null) return null; GameObject fallback = null; for (int i = 0; i < t.m_pieces.Count; i++) { GameObject g = t.m_pieces[i]; if (g == null || g.GetComponent<TerrainOp>() == null) continue; if (fallback == null) fallback = g; Piece p = g.GetComponent<Piece>(); string name = g.name ?? "", pieceName = p != null ? p.m_name ?? "" : ""; if (name.IndexOf("mud_road", StringComparison.OrdinalIgnoreCase) >= 0 || pieceName.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0) return g; } return fallback; }
        /// <summary>
        /// The root starts inactive and survives scene loads. It costs nothing, cannot be removed
        /// and copies only the category from the source piece. It has no TerrainOp, so the
        /// placement prefix handles it alone. Its ghost is a thin cube with its collider destroyed
        /// and a translucent material, flatter and longer for the ramp.
        /// </summary>
        private static GameObject CreateToolPiece(GameObject source, string prefab, string name, string desc, bool ramp) { GameObject go = new GameObject(prefab); go.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(go); Piece piece = go.AddComponent<Piece>(); piece.m_name = name; piece.m_description = desc; piece.m_enabled = true; piece.m_canBeRemoved = false; piece.m_resources = new Piece.Requirement[0]; Piece original = source != null ? source.GetComponent<Piece>() : null; if (original != null) { try { piece.m_category = original.m_category; } catch { } } piece.m_icon = ramp ? CreateRampIcon() : CreateRevertIcon(); GameObject ghost = GameObject.CreatePrimitive(PrimitiveType.Cube); ghost.name = "_GhostOnly"; ghost.transform.SetParent(go.transform, false); ghost.transform.localScale = ramp ? new Vector3(2F, 0.05F, 4F) : new Vector3(2F, 0.04F, 2F); Collider c = ghost.GetComponent<Collider>(); if (c != null) UnityEngine.Object.Destroy(c); Renderer r = ghost.GetComponent<Renderer>(); if (r != null) { Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"); if (shader != null) { Material m = new Material(shader); m.color = ramp ? new Color(0.95F, 0.75F, 0.25F, 0.35F) : new Color(0.55F, 0.95F, 0.55F, 0.25F); r.material = m; } } return go; }
        /// <summary>
        /// Matches the prefab's own Piece by reference, or any object named after the prefab,
        /// including instantiated copies.
        /// </summary>
        private static bool IsRampPiece(Piece p) { if (p == null || p.gameObject == null) return false; if (_rampPrefab != null && p == _rampPrefab.GetComponent<Piece>()) return true; string n = p.gameObject.name ?? ""; return n == RampPrefabName || n == RampPrefabName + "(Clone)"; }
        private static bool IsRevertPiece(Piece p) { if (p == null || p.gameObject == null) return false; if (_revertPrefab != null && p == _revertPrefab.GetComponent<Piece>()) return true; string n = p.gameObject.name ?? ""; return n == RevertPrefabName || n == RevertPrefabName + "(Clone)"; }
        /// <summary>
        /// Re-runs the preview so the endpoints match this frame's aim. It rejects a missing
        /// trajectory or one shorter than 0.5 m. The thickness config is halved into a half width,
        /// and the message shows the rise with an explicit sign, such as +2.0 or -1.5, and 0.0 for
        /// none.
        /// </summary>
        private static bool ApplyRampFromCursor(Player p) { UpdateRampPreview(p); if (!_rampValid) { p.Message(MessageHud.MessageType.Center, "Ramp: no valid trajectory."); return false; } float distance = HorizontalDistance(_rampStart, _rampEnd); if (distance < 0.5F) { p.Message(MessageHud.MessageType.Center, "Ramp: aim farther away."); return false; } float thickness = Mathf.Clamp(_rampThickness != null ? _rampThickness.Value : 4F, 1F, 20F), smooth = Mathf.Clamp(_smoothness != null ? _smoothness.Value : 35F, 0F, 100F); GroundTextureMode texture = _texture != null ? _texture.Value : GroundTextureMode.Dirt; bool changed = ApplyRamp(_rampStart, _rampEnd, thickness * 0.5F, smooth, texture); if (changed) p.Message(MessageHud.MessageType.Center, "Ramp: " + distance.ToString("0.0") + " m | rise " + (_rampEnd.y - _rampStart.y).ToString("+0.0;-0.0;0.0") + " m"); return changed; }
        /// <summary>
        /// Returns true only when at least one vertex had an edit to clear, but the count message
        /// is shown even when it is zero.
        /// </summary>
        private static bool ApplyRevertFromCursor(Player p) { UpdateRevertPreview(p); if (!_revertValid) { p.Message(MessageHud.MessageType.Center, "Revert: no valid target."); return false; } float r = Mathf.Clamp(_revertRadius != null ? _revertRadius.Value : 5F, 1F, 20F); int changed = Revert(_revertCenter, r); p.Message(MessageHud.MessageType.Center, "Reverted terrain: " + changed + " vertices"); return changed > 0; }
        /// <summary>
        /// Casts a 100 m ray from the main camera along its forward axis on all layers, ignoring
        /// triggers. The hits are sorted nearest first, and the first one whose collider or a
        /// parent has a Heightmap is used, so objects in front of the ground are passed over. The
        /// point's height is then replaced by the ground height there.
        /// </summary>
        private static bool TryAim(Player p, out Vector3 point) { point = Vector3.zero; if (p == null || ZoneSystem.instance == null || Camera.main == null) return false; Ray ray = new Ray(Camera.main.transform.position, Camera.main.transform.forward); int count; try { count = Physics.RaycastNonAlloc(ray, AimHits, 100F, -1, QueryTriggerInteraction.Ignore); } catch { return false; } if (count <= 0) return false; Array.Sort(AimHits, 0, count, HitComparer.Instance); for (int i = 0; i < count; i++) { Collider c = AimHits[i].collider; if (c == null) continue; Heightmap h = c.GetComponent<Heightmap>() ?? c.GetComponentInParent<Heightmap>(); if (h == null) continue; point = AimHits[i].point; point.y = ZoneSystem.instance.GetGroundHeight(point); return true; } return false; }
        private static void UpdateRampPreview(Player p) { _rampValid = false; if (p == null || ZoneSystem.instance == null) { SetVisible(_rampPreviewRoot, false); return; } Piece piece = null; try { piece = p.GetSelectedPiece(); } catch { } if (!IsRampPiece(piece)) { SetVisible(_rampPreviewRoot, false); return; } Vector3 target; if (!TryAim(p, out target)) { SetVisible(_rampPreviewRoot, false); return; } Vector3 start = p.transform.position; if (_rampGridSnap == null || _rampGridSnap.Value) { start.x = Mathf.Round(start.x); start.z = Mathf.Round(start.z); target.x = Mathf.Round(target.x); target.z = Mathf.Round(target.z); } start.y = ZoneSystem.instance.GetGroundHeight(start); target.y = ZoneSystem.instance.GetGroundHeight(target); float dx = target.x - start.x, dz = target.z - start.z, horizontal = Mathf.Sqrt(dx * dx + dz * dz); if (horizontal < 0.25F) { SetVisible(_rampPreviewRoot, false); return; } float angle = _rampAngle != null ? Mathf.Abs(_rampAngle.Value) : 0F; if (angle > 0.001F) { angle = Mathf.Clamp(angle, 0.1F, 89F); float delta = target.y - start.y, sign = delta > 0.02F ? 1F : delta < -0.02F ? -1F : 0F; if (sign != 0F) target.y = start.y + Mathf.Tan(angle * Mathf.Deg2Rad) * horizontal * sign; } EnsureRampPreview(); if (_rampOutline == null || _rampCenter == null) return; float halfThickness = Mathf.Clamp(_rampThickness != null ? _rampThickness.Value : 4F, 1F, 20F) * 0.5F; Vector3 side = new Vector3(-dz / horizontal, 0F, dx / horizontal), w1 = start + side * halfThickness, w2 = target + side * halfThickness, e1 = start - side * halfThickness, e2 = target - side * halfThickness; w1.y = start.y + 0.1F; e1.y = start.y + 0.1F; w2.y = target.y + 0.1F; e2.y = target.y + 0.1F; _rampOutline.positionCount = 5; _rampOutline.SetPosition(0, w1); _rampOutline.SetPosition(1, w2); _rampOutline.SetPosition(2, e2); _rampOutline.SetPosition(3, e1); _rampOutline.SetPosition(4, w1); Vector3 cs = start, ce = target; cs.y += 0.13F; ce.y += 0.13F; _rampCenter.positionCount = 2; _rampCenter.SetPosition(0, cs); _rampCenter.SetPosition(1, ce); _rampStart = start; _rampEnd = target; _rampValid = true; SetVisible(_rampPreviewRoot, true); }
        /// <summary>
        /// The centre is the aimed ground point and the circle uses the revert radius clamped to
        /// 1–20 m.
        /// </summary>
        private static void UpdateRevertPreview(Player p) { _revertValid = false; if (p == null || ZoneSystem.instance == null) { SetVisible(_revertPreviewRoot, false); return; } Piece piece = null; try { piece = p.GetSelectedPiece(); } catch { } if (!IsRevertPiece(piece)) { SetVisible(_revertPreviewRoot, false); return; } Vector3 target; if (!TryAim(p, out target)) { SetVisible(_revertPreviewRoot, false); return; } EnsureRevertPreview(); SetCircle(_revertLine, target, Mathf.Clamp(_revertRadius != null ? _revertRadius.Value : 5F, 1F, 20F)); _revertCenter = target; _revertValid = true; SetVisible(_revertPreviewRoot, true); }
        /// <summary>
        /// A circle uses half the size as radius. A square is drawn as five corners, the last
        /// repeating the first to close it, each set 0.08 m above the ground. The corners sit at
        /// the snapped centre's height if there is no zone system.
        /// </summary>
        private static void UpdateFlattenPreview(Vector3 c, float size, TerrainShape shape) { EnsureFlattenPreview(); if (_flattenLine == null) return; float half = size * 0.5F; if (shape == TerrainShape.Circle) SetCircle(_flattenLine, c, half); else { _flattenLine.positionCount = 5; Vector3[] pts = { new Vector3(c.x - half, c.y, c.z - half), new Vector3(c.x - half, c.y, c.z + half), new Vector3(c.x + half, c.y, c.z + half), new Vector3(c.x + half, c.y, c.z - half), new Vector3(c.x - half, c.y, c.z - half) }; for (int i = 0; i < 5; i++) { if (ZoneSystem.instance != null) pts[i].y = ZoneSystem.instance.GetGroundHeight(pts[i]) + 0.08F; _flattenLine.SetPosition(i, pts[i]); } } SetVisible(_flattenPreviewRoot, true); }
        /// <summary>
        /// Draws 65 points for 64 segments, the last landing on the first so the ring closes, each
        /// 0.08 m above the ground.
        /// </summary>
        private static void SetCircle(LineRenderer l, Vector3 c, float r) { if (l == null) return; const int seg = 64; l.positionCount = seg + 1; for (int i = 0; i <= seg; i++) { float a = i / (float)seg * Mathf.PI * 2F; Vector3 p = new Vector3(c.x + Mathf.Cos(a) * r, c.y, c.z + Mathf.Sin(a) * r); if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.08F; l.SetPosition(i, p); } }
        /// <summary>
        /// The root and material are hidden from the hierarchy, not saved and kept across scene
        /// loads; the line gets a single flat colour.
        /// </summary>
        private static GameObject CreateLineRoot(string name, Color color, float width, out LineRenderer line, out Material material) { GameObject root = new GameObject(name); root.hideFlags = HideFlags.HideAndDontSave; UnityEngine.Object.DontDestroyOnLoad(root); Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"); material = new Material(shader); material.hideFlags = HideFlags.HideAndDontSave; material.color = color; line = root.AddComponent<LineRenderer>(); ConfigureLine(line, material, width); return root; }
        /// <summary>
        /// World-space points with loop off, so shapes close by repeating their first point.
        /// </summary>
        private static void ConfigureLine(LineRenderer l, Material m, float w) { l.useWorldSpace = true; l.loop = false; l.startWidth = w; l.endWidth = w; l.numCornerVertices = 2; l.material = m; l.startColor = m.color; l.endColor = m.color; }
        /// <summary>
        /// All previews are created up front and hidden until Update shows the one that applies.
        /// </summary>
        private static void CreatePreviewObjects() { EnsureFlattenPreview(); EnsureRampPreview(); EnsureRadiusPreview(); EnsureRevertPreview(); HideAllPreviews(); }
        private static void EnsureFlattenPreview() { if (_flattenPreviewRoot != null) return; _flattenPreviewRoot = CreateLineRoot("HeimToolz_TerrainFlattenPreview", new Color(1F, 0.95F, 0.6F, 0.95F), 0.065F, out _flattenLine, out _flattenMaterial); }
        /// <summary>
        /// The outline and the centre line sit on separate objects because a GameObject can carry
        /// only one renderer. Both share one material.
        /// </summary>
        private static void EnsureRampPreview() { if (_rampPreviewRoot != null) return; _rampPreviewRoot = new GameObject("HeimToolz_TerrainRampPreview"); _rampPreviewRoot.hideFlags = HideFlags.HideAndDontSave; UnityEngine.Object.DontDestroyOnLoad(_rampPreviewRoot); Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"); _rampMaterial = new Material(shader); _rampMaterial.hideFlags = HideFlags.HideAndDontSave; _rampMaterial.color = new Color(1F, 0.78F, 0.28F, 0.95F); _rampOutline = _rampPreviewRoot.AddComponent<LineRenderer>(); ConfigureLine(_rampOutline, _rampMaterial, 0.07F); GameObject child = new GameObject("CenterLine"); child.transform.SetParent(_rampPreviewRoot.transform, false); _rampCenter = child.AddComponent<LineRenderer>(); ConfigureLine(_rampCenter, _rampMaterial, 0.045F); }
        private static void EnsureRadiusPreview() { if (_radiusPreviewRoot != null) return; _radiusPreviewRoot = CreateLineRoot("HeimToolz_TerrainRadiusPreview", new Color(0.42F, 0.82F, 1F, 0.95F), 0.06F, out _radiusLine, out _radiusMaterial); }
        private static void EnsureRevertPreview() { if (_revertPreviewRoot != null) return; _revertPreviewRoot = CreateLineRoot("HeimToolz_TerrainRevertPreview", new Color(0.7F, 0.95F, 0.58F, 0.95F), 0.065F, out _revertLine, out _revertMaterial); }
        /// <summary>
        /// Calls SetActive only when the state actually changes.
        /// </summary>
        private static void SetVisible(GameObject root, bool v) { if (root != null && root.activeSelf != v) root.SetActive(v); }
        /// <summary>
        /// Also clears both valid flags, so placement cannot reuse endpoints from an earlier frame.
        /// </summary>
        private static void HideAllPreviews() { SetVisible(_flattenPreviewRoot, false); SetVisible(_rampPreviewRoot, false); SetVisible(_radiusPreviewRoot, false); SetVisible(_revertPreviewRoot, false); _rampValid = false; _revertValid = false; }
        /// <summary>
        /// Destroying the roots also removes their LineRenderers, so the line fields are just
        /// cleared.
        /// </summary>
        private static void DestroyPreviews() { DestroyGO(ref _flattenPreviewRoot); DestroyGO(ref _rampPreviewRoot); DestroyGO(ref _radiusPreviewRoot); DestroyGO(ref _revertPreviewRoot); DestroyMat(ref _flattenMaterial); DestroyMat(ref _rampMaterial); DestroyMat(ref _radiusMaterial); DestroyMat(ref _revertMaterial); _flattenLine = null; _rampOutline = null; _rampCenter = null; _radiusLine = null; _revertLine = null; }
        private static void DestroyGO(ref GameObject g) { if (g != null) { UnityEngine.Object.Destroy(g); g = null; } }
        private static void DestroyMat(ref Material m) { if (m != null) { UnityEngine.Object.Destroy(m); m = null; } }
        /// <summary>
        /// Each table removal is isolated so one failure does not keep the other piece in its
        /// table. Prefabs, sprites and textures are then destroyed and their fields cleared, so a
        /// later EnsurePieces builds them again.
        /// </summary>
        private static void RemovePieces() { try { if (_rampTable != null && _rampPrefab != null) _rampTable.m_pieces.Remove(_rampPrefab); } catch { } try { if (_revertTable != null && _revertPrefab != null) _revertTable.m_pieces.Remove(_revertPrefab); } catch { } _rampTable = null; _revertTable = null; DestroyGO(ref _rampPrefab); DestroyGO(ref _revertPrefab); if (_rampIcon != null) { UnityEngine.Object.Destroy(_rampIcon); _rampIcon = null; } if (_rampIconTexture != null) { UnityEngine.Object.Destroy(_rampIconTexture); _rampIconTexture = null; } if (_revertIcon != null) { UnityEngine.Object.Destroy(_revertIcon); _revertIcon = null; } if (_revertIconTexture != null) { UnityEngine.Object.Destroy(_revertIconTexture); _revertIconTexture = null; } }
        /// <summary>
        /// Built once and cached. The pixel array starts fully transparent, and for columns 8–55 a
        /// band 7 px tall is set around y = 12 + (x−8) × 0.72, running from row 12 up to row 45,
        /// with rows clamped to 0–63.
        /// </summary>
        private static Sprite CreateRampIcon() { if (_rampIcon != null) return _rampIcon; _rampIconTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false); Color[] px = new Color[64 * 64]; Color ochre = new Color(0.92F, 0.72F, 0.28F, 1F); for (int x = 8; x <= 55; x++) { int y = 12 + (int)((x - 8) * 0.72F); for (int o = -3; o <= 3; o++) px[Mathf.Clamp(y + o, 0, 63) * 64 + x] = ochre; } _rampIconTexture.SetPixels(px); _rampIconTexture.Apply(false, false); _rampIcon = Sprite.Create(_rampIconTexture, new Rect(0F, 0F, 64F, 64F), new Vector2(0.5F, 0.5F), 64F); _rampIcon.name = "HeimToolz_TerrainRamp_Icon"; return _rampIcon; }
        /// <summary>
        /// Draws a ring where the distance from (32,32) is between 19 and 24 px. It adds a triangle
        /// with its flat edge at x = 7 and its tip at (25,26), set by (x−7) + |y−26| ≤ 18 over rows
        /// 17–35.
        /// </summary>
        private static Sprite CreateRevertIcon() { if (_revertIcon != null) return _revertIcon; _revertIconTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false); Color[] px = new Color[64 * 64]; Color green = new Color(0.62F, 0.94F, 0.58F, 1F); for (int y = 5; y < 59; y++) for (int x = 5; x < 59; x++) { float d = Vector2.Distance(new Vector2(x, y), new Vector2(32F, 32F)); if (d > 19F && d < 24F) px[y * 64 + x] = green; } for (int y = 17; y <= 35; y++) for (int x = 7; x <= 26; x++) if ((x - 7) + Mathf.Abs(y - 26) <= 18) px[y * 64 + x] = green; _revertIconTexture.SetPixels(px); _revertIconTexture.Apply(false, false); _revertIcon = Sprite.Create(_revertIconTexture, new Rect(0F, 0F, 64F, 64F), new Vector2(0.5F, 0.5F), 64F); _revertIcon.name = "HeimToolz_TerrainRevert_Icon"; return _revertIcon; }
        /// <summary>
        /// Log helpers do nothing without a host and swallow logging errors.
        /// </summary>
        private static void LogInfo(string s) { try { if (_host != null) _host.ToolsLogInfo(s); } catch { } }
        private static void LogWarning(string s) { try { if (_host != null) _host.ToolsLogWarning(s); } catch { } }

        /// <summary>
        /// Orders raycast hits by ascending distance; the single shared instance avoids creating a
        /// comparer for each sort.
        /// </summary>
        private sealed class HitComparer : IComparer<RaycastHit> { internal static readonly HitComparer Instance = new HitComparer(); public int Compare(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); } }
    }
}
