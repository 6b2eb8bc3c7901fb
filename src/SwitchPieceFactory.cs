/*
 * Registers four hammer-buildable switch pieces with Jotunn, each cloned from the game's sign
 * prefab, with the sign's renderers hidden, its Sign component removed, and a DoorSwitchController
 * plus a visual built from primitives added in their place. RegisterAll calls Register once per
 * style; Register assembles the PieceConfig, reshapes the clone through PreparePrefab and
 * BuildVisual, hands it to PieceManager and then records the prefab name's stable hash.
 * IsSwitchPrefab and IsSwitchPiece only answer true for names recorded that way, so they depend on
 * RegisterAll having run first. Each style gives the controller an Actuator transform plus a
 * released and an active local position and rotation. The bookshelf style reuses a game shelf
 * prefab scaled to fit, or a frame of cubes when that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DoorSwitch;

internal static class SwitchPieceFactory
{
    /// <summary>
    /// Stable hashes of registered switch prefab names, filled by Register and read by
    /// IsSwitchPrefab; the set ignores a repeated name.
    /// </summary>
    private static readonly HashSet<int> SwitchPrefabHashes = new();
    /// <summary>
    /// Every switch is a clone of this prefab, and its renderers supply the material that all
    /// generated materials copy.
    /// </summary>
    private const string BasePrefab = "sign";

    internal static void RegisterAll()
    {
        // Arguments per call: prefab name, localization tokens for name and description, visual
        // style, then the item costs in order.
        Register("doorswitch_wood", "$doorswitch_wood_name", "$doorswitch_wood_description", SwitchVisualStyle.WoodLever, new Requirement("Wood", 4), new Requirement("Resin", 1));
        Register("doorswitch_iron", "$doorswitch_iron_name", "$doorswitch_iron_description", SwitchVisualStyle.IronButton, new Requirement("FineWood", 2), new Requirement("Iron", 2));
        Register("doorswitch_rune", "$doorswitch_rune_name", "$doorswitch_rune_description", SwitchVisualStyle.RuneSwitch, new Requirement("Stone", 4), new Requirement("SurtlingCore", 1), new Requirement("GreydwarfEye", 2));
        Register("doorswitch_bookshelf", "$doorswitch_bookshelf_name", "$doorswitch_bookshelf_description", SwitchVisualStyle.Bookshelf, new Requirement("FineWood", 10), new Requirement("DeerHide", 4), new Requirement("Bronze", 1));
    }

    /// <summary>
    /// Callers must hash with GetStableHashCode, the same function Register uses, or the lookup
    /// misses.
    /// </summary>
    internal static bool IsSwitchPrefab(int prefabHash) => SwitchPrefabHashes.Contains(prefabHash);

    private static void Register(string prefabName, string displayName, string description, SwitchVisualStyle style, params Requirement[] requirements)
    {
        var config = new PieceConfig
        {
            Name = displayName,
            Description = description,
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Misc,
            CraftingStation = CraftingStations.Workbench,
            Icon = SwitchIconFactory.Create(style)
        };

        foreach (var requirement in requirements)
        {
            // Requirements are added in the order they were passed to Register.
            config.AddRequirement(requirement.Item, requirement.Amount, true);
        }

        // The clone is reshaped before AddPiece so the registered piece already carries the
        // controller and visual.
        var piece = new CustomPiece(prefabName, BasePrefab, config);
        PreparePrefab(piece.PiecePrefab, displayName, style);
        PieceManager.Instance.AddPiece(piece);
        // Recorded last, so a name is only marked as a switch when every earlier step finished
        // without throwing, for example when CreateMaterial found a material.
        SwitchPrefabHashes.Add(prefabName.GetStableHashCode());
    }

    internal static bool IsSwitchPiece(Piece piece)
    {
        // A null piece yields false; otherwise the instance's object name is reduced to a prefab
        // name so a placed copy hashes like the registered prefab.
        return piece != null && IsSwitchPrefab(Utils.GetPrefabName(piece.gameObject).GetStableHashCode());
    }

    private static void PreparePrefab(GameObject prefab, string displayName, SwitchVisualStyle style)
    {
        // Captured before the renderers are hidden: the first non-null shared material among all
        // renderers, inactive ones included. It may be null, in which case CreateMaterial throws
        // further on.
        var sourceMaterial = prefab.GetComponentsInChildren<Renderer>(true).Select(renderer => renderer.sharedMaterial).FirstOrDefault(material => material != null);

        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers are only disabled, not removed, so the sign's objects stay in the
            // hierarchy but draw nothing.
            renderer.enabled = false;
        }

        foreach (var sign in prefab.GetComponentsInChildren<Sign>(true))
        {
            // DestroyImmediate is used because Destroy is deferred to the end of the frame, and
            // the component must be gone before the prefab is registered.
            UnityEngine.Object.DestroyImmediate(sign);
        }

        var controller = prefab.AddComponent<DoorSwitchController>();
        // Stores the localization token itself, not translated text.
        controller.PieceNameToken = displayName;
        BuildVisual(prefab, controller, style, sourceMaterial);
    }

    /// <summary>
    /// Everything goes under a "DoorSwitchVisual" child on the prefab's layer. The bookshelf branch
    /// builds its own parts; the others build a plate and an Actuator, and the default branch
    /// covers the wood lever and any other style value.
    /// </summary>
    private static void BuildVisual(GameObject prefab, DoorSwitchController controller, SwitchVisualStyle style, Material sourceMaterial)
    {
        var visual = new GameObject("DoorSwitchVisual");
        visual.transform.SetParent(prefab.transform, false);
        visual.layer = prefab.layer;
        // Plain brown, non-metallic plate kept by the default lever branch; iron and rune branches
        // replace it and the bookshelf branch never uses it.
        var plate = CreateMaterial(sourceMaterial, new Color(0.58f, 0.32f, 0.12f), 0f, Color.black);

        switch (style)
        {
            case SwitchVisualStyle.Bookshelf:
                BuildBookshelf(visual.transform, controller, sourceMaterial);
                break;
            case SwitchVisualStyle.IronButton:
                plate = CreateMaterial(sourceMaterial, new Color(0.48f, 0.52f, 0.56f), 0.75f, Color.black);
                var button = CreateMaterial(sourceMaterial, new Color(0.95f, 0.07f, 0.025f), 0.35f, new Color(1.4f, 0.06f, 0.015f));
                CreatePrimitive(PrimitiveType.Cube, "Plate", visual.transform, Vector3.zero, new Vector3(0.38f, 0.42f, 0.09f), Vector3.zero, plate);
                // The cylinder is turned 90 degrees about X so its round face points along Z, out
                // of the plate.
                controller.Actuator = CreatePrimitive(PrimitiveType.Cylinder, "Actuator", visual.transform, new Vector3(0f, 0f, 0.1f), new Vector3(0.12f, 0.055f, 0.12f), new Vector3(90f, 0f, 0f), button).transform;
                controller.ReleasedPosition = controller.Actuator.localPosition;
                // Pressing moves the button from z 0.1 to 0.065, 0.035 toward the plate; rotation
                // is equal in both poses, so only position changes.
                controller.ActivePosition = new Vector3(0f, 0f, 0.065f);
                controller.ReleasedRotation = controller.ActiveRotation = controller.Actuator.localEulerAngles;
                break;
            case SwitchVisualStyle.RuneSwitch:
                plate = CreateMaterial(sourceMaterial, new Color(0.42f, 0.44f, 0.46f), 0.05f, Color.black);
                var rune = CreateMaterial(sourceMaterial, new Color(0.02f, 0.82f, 1f), 0.1f, new Color(0.04f, 1.6f, 2.8f));
                CreatePrimitive(PrimitiveType.Cube, "Stone", visual.transform, Vector3.zero, new Vector3(0.4f, 0.46f, 0.1f), Vector3.zero, plate);
                // An empty parent lets the three rune strokes move as one; the active pose shifts
                // the whole group 0.018 back along Z into the stone.
                var actuator = new GameObject("Actuator").transform;
                actuator.SetParent(visual.transform, false);
                CreatePrimitive(PrimitiveType.Cube, "RuneVertical", actuator, new Vector3(0f, 0f, 0.064f), new Vector3(0.045f, 0.27f, 0.025f), new Vector3(0f, 0f, 18f), rune);
                CreatePrimitive(PrimitiveType.Cube, "RuneBranchTop", actuator, new Vector3(0.055f, 0.07f, 0.064f), new Vector3(0.035f, 0.15f, 0.025f), new Vector3(0f, 0f, -42f), rune);
                CreatePrimitive(PrimitiveType.Cube, "RuneBranchBottom", actuator, new Vector3(0.055f, -0.07f, 0.064f), new Vector3(0.035f, 0.15f, 0.025f), new Vector3(0f, 0f, 42f), rune);
                controller.Actuator = actuator;
                controller.ReleasedPosition = Vector3.zero;
                controller.ActivePosition = new Vector3(0f, 0f, -0.018f);
                controller.ReleasedRotation = controller.ActiveRotation = Vector3.zero;
                break;
            default:
                var lever = CreateMaterial(sourceMaterial, new Color(0.92f, 0.56f, 0.13f), 0.35f, new Color(0.18f, 0.07f, 0.01f));
                CreatePrimitive(PrimitiveType.Cube, "Plate", visual.transform, Vector3.zero, new Vector3(0.34f, 0.42f, 0.09f), Vector3.zero, plate);
                // The pivot sits at the plate centre with handle and knob above it, so turning it
                // about Z from -25 to 25 degrees swings the lever through 50 degrees while its
                // position stays fixed.
                var pivot = new GameObject("Actuator").transform;
                pivot.SetParent(visual.transform, false);
                CreatePrimitive(PrimitiveType.Cylinder, "Pivot", pivot, new Vector3(0f, 0f, 0.075f), new Vector3(0.09f, 0.045f, 0.09f), new Vector3(90f, 0f, 0f), lever);
                CreatePrimitive(PrimitiveType.Cube, "Handle", pivot, new Vector3(0f, 0.13f, 0.12f), new Vector3(0.055f, 0.28f, 0.055f), Vector3.zero, lever);
                CreatePrimitive(PrimitiveType.Sphere, "Knob", pivot, new Vector3(0f, 0.27f, 0.12f), new Vector3(0.11f, 0.11f, 0.11f), Vector3.zero, lever);
                controller.Actuator = pivot;
                controller.ReleasedPosition = controller.ActivePosition = Vector3.zero;
                controller.ReleasedRotation = new Vector3(0f, 0f, -25f);
                controller.ActiveRotation = new Vector3(0f, 0f, 25f);
                break;
        }
    }

    private static void BuildBookshelf(Transform root, DoorSwitchController controller, Material sourceMaterial)
    {
        var vanillaVisual = CreateVanillaVisual("dvergrprops_shelf", root, "VanillaShelf");
        // A missing prefab or failed normalisation sends control to the fallback frame; a
        // half-prepared clone is destroyed first so only the fallback remains, and the fallback
        // supplies the bounds.
        if (vanillaVisual == null || !NormalizeVisual(vanillaVisual.transform, root, 1.08f, 1.34f, out var bounds))
        {
            if (vanillaVisual != null)
            {
                UnityEngine.Object.DestroyImmediate(vanillaVisual);
                vanillaVisual = null;
            }

            bounds = BuildFallbackBookshelfFrame(root, sourceMaterial);
        }

        // With the game shelf kept, book materials copy its own material so they keep its texture;
        // otherwise the sign material is used.
        var sourceShelfMaterial = vanillaVisual?.GetComponentsInChildren<Renderer>(true).Select(renderer => renderer.sharedMaterial).FirstOrDefault(material => material != null) ?? sourceMaterial;
        var cloth = CreateTexturedMaterial(sourceShelfMaterial, new Color(0.68f, 0.6f, 0.43f));
        var redCover = CreateTexturedMaterial(sourceShelfMaterial, new Color(0.38f, 0.075f, 0.045f));
        var blueCover = CreateTexturedMaterial(sourceShelfMaterial, new Color(0.1f, 0.17f, 0.2f));
        var greenCover = CreateTexturedMaterial(sourceShelfMaterial, new Color(0.14f, 0.22f, 0.14f));
        var brownCover = CreateTexturedMaterial(sourceShelfMaterial, new Color(0.3f, 0.19f, 0.09f));
        var innerWidth = bounds.size.x;
        var innerHeight = bounds.size.y;
        // Book size follows the shelf bounds, clamped. With the fallback size 1.08 x 1.34 x 0.25:
        // height 0.228, width 0.092, depth 0.115, all inside their clamps.
        var bookHeight = Mathf.Clamp(innerHeight * 0.17f, 0.19f, 0.25f);
        var bookWidth = Mathf.Clamp(innerWidth * 0.085f, 0.075f, 0.105f);
        var bookDepth = Mathf.Clamp(bounds.size.z * 0.46f, 0.1f, 0.15f);
        // Centres each book half its depth inside the bounds' max Z face, so the book's max Z face
        // lines up with it; fallback: 0.245 - 0.0575 = 0.1875.
        var z = bounds.max.z - bookDepth * 0.5f;
        // Shelf surfaces are fractions of the inner height plus 0.06; for the fallback min.y of
        // -0.67 this gives about 0.181 upper and -0.288 lower.
        var upperY = bounds.min.y + innerHeight * 0.59f + 0.06f;
        var lowerY = bounds.min.y + innerHeight * 0.24f + 0.06f;

        // X offsets are fractions of the width from the centre; the last argument tilts the book
        // about Z in degrees.
        CreateBookOnShelf(root, "UpperBlue", bounds.center.x - innerWidth * 0.25f, upperY, z, bookWidth, bookHeight * 0.92f, bookDepth, blueCover, cloth, 2f);
        CreateBookOnShelf(root, "UpperBrown", bounds.center.x - innerWidth * 0.15f, upperY, z, bookWidth * 0.85f, bookHeight, bookDepth, brownCover, cloth, -2f);
        CreateBookOnShelf(root, "UpperGreen", bounds.center.x + innerWidth * 0.22f, upperY, z, bookWidth, bookHeight * 0.94f, bookDepth, greenCover, cloth, 3f);
        CreateBookOnShelf(root, "LowerBrown", bounds.center.x - innerWidth * 0.20f, lowerY, z, bookWidth * 1.1f, bookHeight, bookDepth, brownCover, cloth, -2f);
        CreateBookOnShelf(root, "LowerBlue", bounds.center.x - innerWidth * 0.09f, lowerY, z, bookWidth, bookHeight * 0.9f, bookDepth, blueCover, cloth, 1f);
        CreateBookOnShelf(root, "LowerGreen", bounds.center.x + innerWidth * 0.24f, lowerY, z, bookWidth * 0.9f, bookHeight * 0.96f, bookDepth, greenCover, cloth, -1f);
        // The red, slightly wider book near the upper shelf's centre is the one that moves, so it
        // becomes the actuator.
        var secretBook = CreateBookOnShelf(root, "SecretBook", bounds.center.x + innerWidth * 0.02f, upperY, z, bookWidth * 1.15f, bookHeight, bookDepth, redCover, cloth, 0f);
        controller.Actuator = secretBook.transform;
        controller.ReleasedPosition = controller.Actuator.localPosition;
        // Active pose moves the book 82 percent of its depth along +Z and 0.015 down (0.094 along
        // Z for the fallback depth) and swaps its Z tilt for -20 degrees about X.
        controller.ActivePosition = controller.ReleasedPosition + new Vector3(0f, -0.015f, bookDepth * 0.82f);
        controller.ReleasedRotation = controller.Actuator.localEulerAngles;
        controller.ActiveRotation = new Vector3(-20f, 0f, 0f);
        // Only this style sets the pulse flag.
        controller.PulseOnActivation = true;

        // Primitives lose their colliders and the game shelf clone keeps none, so this single box
        // on the root is the shelf's only collider; each axis is floored at 0.8, 1 and 0.3, and
        // depth includes one book depth.
        var collider = root.gameObject.AddComponent<BoxCollider>();
        collider.center = bounds.center;
        collider.size = new Vector3(Mathf.Max(bounds.size.x, 0.8f), Mathf.Max(bounds.size.y, 1f), Mathf.Max(bounds.size.z + bookDepth, 0.3f));
    }

    /// <summary>
    /// Fixed cube frame whose returned bounds, 1.08 by 1.34 centred at the origin, equal the target
    /// size NormalizeVisual scales to, so book placement sees the same width and height either way.
    /// </summary>
    private static Bounds BuildFallbackBookshelfFrame(Transform root, Material sourceMaterial)
    {
        var dark = CreateMaterial(sourceMaterial, new Color(0.24f, 0.105f, 0.035f), 0f, Color.black);
        var medium = CreateMaterial(sourceMaterial, new Color(0.48f, 0.235f, 0.075f), 0f, Color.black);
        var light = CreateMaterial(sourceMaterial, new Color(0.68f, 0.385f, 0.13f), 0f, Color.black);
        CreatePrimitive(PrimitiveType.Cube, "Back", root, new Vector3(0f, 0f, 0.02f), new Vector3(0.96f, 1.24f, 0.08f), Vector3.zero, dark);
        CreatePrimitive(PrimitiveType.Cube, "LeftFrame", root, new Vector3(-0.49f, 0f, 0.12f), new Vector3(0.1f, 1.34f, 0.23f), Vector3.zero, medium);
        CreatePrimitive(PrimitiveType.Cube, "RightFrame", root, new Vector3(0.49f, 0f, 0.12f), new Vector3(0.1f, 1.34f, 0.23f), Vector3.zero, medium);
        CreatePrimitive(PrimitiveType.Cube, "TopFrame", root, new Vector3(0f, 0.64f, 0.12f), new Vector3(1.08f, 0.1f, 0.23f), Vector3.zero, light);
        CreatePrimitive(PrimitiveType.Cube, "BottomFrame", root, new Vector3(0f, -0.64f, 0.12f), new Vector3(1.08f, 0.1f, 0.23f), Vector3.zero, medium);
        CreatePrimitive(PrimitiveType.Cube, "UpperShelf", root, new Vector3(0f, 0.21f, 0.13f), new Vector3(0.96f, 0.075f, 0.25f), Vector3.zero, light);
        CreatePrimitive(PrimitiveType.Cube, "LowerShelf", root, new Vector3(0f, -0.23f, 0.13f), new Vector3(0.96f, 0.075f, 0.25f), Vector3.zero, light);
        return new Bounds(new Vector3(0f, 0f, 0.12f), new Vector3(1.08f, 1.34f, 0.25f));
    }

    private static GameObject CreateBookOnShelf(Transform parent, string name, float x, float shelfSurface, float z, float width, float height, float depth, Material coverMaterial, Material pageMaterial, float rotation)
    {
        // Turns a shelf surface height into a centre height by adding half the book height.
        return CreateBook(parent, name, x, shelfSurface + height * 0.5f, z, width, height, depth, coverMaterial, pageMaterial, rotation);
    }

    /// <summary>
    /// Pages are an inset cube; two covers 8 percent of the depth thick sit at plus and minus 45
    /// percent of the depth, and the spine lies along the book's negative X side.
    /// </summary>
    private static GameObject CreateBook(Transform parent, string name, float x, float y, float z, float width, float height, float depth, Material coverMaterial, Material pageMaterial, float rotation)
    {
        var book = new GameObject(name);
        book.transform.SetParent(parent, false);
        book.transform.localPosition = new Vector3(x, y, z);
        book.transform.localEulerAngles = new Vector3(0f, 0f, rotation);
        book.layer = parent.gameObject.layer;
        CreatePrimitive(PrimitiveType.Cube, "Pages", book.transform, Vector3.zero, new Vector3(width * 0.82f, height * 0.91f, depth * 0.82f), Vector3.zero, pageMaterial);
        CreatePrimitive(PrimitiveType.Cube, "FrontCover", book.transform, new Vector3(0f, 0f, depth * 0.45f), new Vector3(width, height, depth * 0.08f), Vector3.zero, coverMaterial);
        CreatePrimitive(PrimitiveType.Cube, "BackCover", book.transform, new Vector3(0f, 0f, -depth * 0.45f), new Vector3(width, height, depth * 0.08f), Vector3.zero, coverMaterial);
        CreatePrimitive(PrimitiveType.Cube, "Spine", book.transform, new Vector3(-width * 0.46f, 0f, 0f), new Vector3(width * 0.08f, height, depth), Vector3.zero, coverMaterial);
        return book;
    }

    /// <summary>
    /// Returns null with a warning when the prefab isn't found; otherwise an instance at the
    /// parent's origin with unit scale and identity rotation.
    /// </summary>
    private static GameObject CreateVanillaVisual(string prefabName, Transform parent, string name)
    {
        var prefab = PrefabManager.Instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            Jotunn.Logger.LogWarning($"Vanilla visual prefab '{prefabName}' was not found; using the fallback bookshelf.");
            return null;
        }

        var visual = UnityEngine.Object.Instantiate(prefab);
        visual.name = name;
        visual.transform.SetParent(parent, false);
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one;
        foreach (var component in visual.GetComponentsInChildren<Component>(true))
        {
            // Keeps only transforms and mesh filters and renderers, stripping colliders and
            // scripts; the loop walks an array fetched beforehand, so deleting while looping is
            // fine, and immediate removal clears them before bounds are measured.
            if (component is not Transform && component is not MeshFilter && component is not MeshRenderer && component is not SkinnedMeshRenderer)
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        SetLayerRecursively(visual.transform, parent.gameObject.layer);
        // The instance copies the prefab's active state, so this makes sure the visual is shown.
        visual.SetActive(true);
        return visual;
    }

    private static void SetLayerRecursively(Transform transform, int layer)
    {
        transform.gameObject.layer = layer;
        foreach (Transform child in transform)
        {
            SetLayerRecursively(child, layer);
        }
    }

    /// <summary>
    /// Scales uniformly to fit inside the target width and height, then centres X and Y and shifts
    /// so the nearest Z face sits at 0.015. Example: a 2.0 x 1.5 mesh gets scale min(0.54, 0.893) =
    /// 0.54 and ends up 1.08 x 0.81.
    /// </summary>
    private static bool NormalizeVisual(Transform visual, Transform relativeTo, float targetWidth, float targetHeight, out Bounds bounds)
    {
        // A zero or negative size would make the scale ratio infinite or negative, so such meshes
        // fail.
        if (!TryGetLocalMeshBounds(visual, relativeTo, out bounds) || bounds.size.x <= 0f || bounds.size.y <= 0f)
        {
            return false;
        }

        var scale = Mathf.Min(targetWidth / bounds.size.x, targetHeight / bounds.size.y);
        // Multiplies the existing scale, which CreateVanillaVisual set to one.
        visual.localScale *= scale;

        // Bounds are measured again because scaling moved the centre.
        if (!TryGetLocalMeshBounds(visual, relativeTo, out bounds))
        {
            return false;
        }

        visual.localPosition += new Vector3(-bounds.center.x, -bounds.center.y, 0.015f - bounds.min.z);
        return TryGetLocalMeshBounds(visual, relativeTo, out bounds);
    }

    /// <summary>
    /// Maps all eight corners of each mesh's bounding box into relativeTo's space and grows one
    /// axis-aligned box around them, which also covers rotated parts. Only MeshFilter meshes count,
    /// inactive ones included; false when none has a mesh.
    /// </summary>
    private static bool TryGetLocalMeshBounds(Transform visual, Transform relativeTo, out Bounds bounds)
    {
        bounds = default;
        var hasBounds = false;

        foreach (var filter in visual.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = filter.sharedMesh;
            if (mesh == null)
            {
                continue;
            }

            // Mesh-local coordinates go to world space, then into relativeTo's local space.
            var transform = relativeTo.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            var meshBounds = mesh.bounds;
            var min = meshBounds.min;
            var max = meshBounds.max;
            for (var x = 0; x < 2; x++)
            {
                for (var y = 0; y < 2; y++)
                {
                    for (var z = 0; z < 2; z++)
                    {
                        var point = transform.MultiplyPoint3x4(new Vector3(x == 0 ? min.x : max.x, y == 0 ? min.y : max.y, z == 0 ? min.z : max.z));
                        if (!hasBounds)
                        {
                            // The first corner seeds the box; growing the default bounds would
                            // wrongly pull the origin in.
                            bounds = new Bounds(point, Vector3.zero);
                            hasBounds = true;
                        }
                        else
                        {
                            bounds.Encapsulate(point);
                        }
                    }
                }
            }
        }

        return hasBounds;
    }

    /// <summary>
    /// Colliders are removed so the decorative parts don't block anything, and the material is
    /// assigned shared, so no per-renderer copy is made.
    /// </summary>
    private static GameObject CreatePrimitive(PrimitiveType type, string name, Transform parent, Vector3 position, Vector3 scale, Vector3 rotation, Material material)
    {
        var primitive = GameObject.CreatePrimitive(type);
        primitive.name = name;
        primitive.transform.SetParent(parent, false);
        primitive.transform.localPosition = position;
        primitive.transform.localScale = scale;
        primitive.transform.localEulerAngles = rotation;
        primitive.layer = parent.gameObject.layer;

        var collider = primitive.GetComponent<Collider>();
        if (collider != null)
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }

        primitive.GetComponent<Renderer>().sharedMaterial = material;
        return primitive;
    }

    /// <summary>
    /// Copies the source material, swaps its main texture for plain white so the colour alone
    /// shows, and sets colour and metallic under whichever property names the shader has. Throws
    /// when there is no source, which aborts Register for that piece.
    /// </summary>
    private static Material CreateMaterial(Material source, Color color, float metallic, Color emission)
    {
        if (source == null)
        {
            throw new InvalidOperationException("No source material was available for the switch visual.");
        }

        var material = new Material(source);
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", Texture2D.whiteTexture);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);

        // Black means no emission; the button and rune colours have components above 1, so they
        // glow brighter than plain white.
        if (emission != Color.black)
        {
            material.EnableKeyword("_EMISSION");
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", emission);
            if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", emission);
        }

        return material;
    }

    /// <summary>
    /// Keeps the source texture and tints it, while forcing metallic and emission off.
    /// </summary>
    private static Material CreateTexturedMaterial(Material source, Color tint)
    {
        if (source == null)
        {
            throw new InvalidOperationException("No source material was available for the bookshelf visual.");
        }

        var material = new Material(source);
        if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", Color.black);
        material.DisableKeyword("_EMISSION");
        return material;
    }

    /// <summary>
    /// An item prefab name and amount handed to AddRequirement.
    /// </summary>
    private readonly struct Requirement
    {
        internal Requirement(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }

        internal string Item { get; }
        internal int Amount { get; }
    }
}
