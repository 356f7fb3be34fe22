using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DalriTia
{
    /// <summary>
    /// Enxada: nivelamento completo com a tecla segurada, tamanho do círculo pelas setas e modos
    /// novos na tela da enxada (quadrado, só sobe, só desce e restaurar).
    /// </summary>
    internal static class Hoe
    {
        internal static bool FullLevel = true;
        internal static KeyCode Key = KeyCode.LeftShift;
        internal static bool PlayerHeight = true;
        internal static bool Square = true;
        internal static bool OneWay = true;
        internal static bool Restore = true;
        internal static KeyCode SizeKey = KeyCode.LeftControl;
        internal static float MaxSize = 4f;
        internal static float Radius = 0f;

        private const string Tool = "Hoe";
        private const string SquareMode = "DalriTiaHoeSquare";
        private const string RaiseMode = "DalriTiaHoeRaise";
        private const string LowerMode = "DalriTiaHoeLower";
        private const string RestoreMode = "DalriTiaHoeRestore";
        /// <summary>Each arrow press grows or shrinks the circle by half the game's size.</summary>
        private const float Step = 0.5f;

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightRef =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> MapRef =
            AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        private static readonly AccessTools.FieldRef<TerrainComp, int> WidthRef =
            AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelRef =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothRef =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> HeightSetRef =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> PaintSetRef =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");

        /// <summary>The hoe's mode list, found when the object DB wakes.</summary>
        private static PieceTable table;
        private static GameObject shelf;
        private static float size = 1f;
        /// <summary>
        /// Each mode's own radii and mark, taken before the first resize, so the size is always a
        /// multiple of the game's.
        /// </summary>
        private static readonly Dictionary<TerrainOp, float[]> gameSize = new Dictionary<TerrainOp, float[]>();
        /// <summary>The one-way mode being placed, or null.</summary>
        private static string placing;

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        private static void OnDbAwake(ObjectDB __instance) => AddModes(__instance);

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        private static void OnDbCopied(ObjectDB __instance) => AddModes(__instance);

        private static TerrainOp Op(GameObject piece) => piece != null ? piece.GetComponent<TerrainOp>() : null;

        private static void AddModes(ObjectDB db)
        {
            try
            {
                GameObject hoe = db != null ? db.GetItemPrefab(Tool) : null;
                table = hoe != null ? hoe.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
                if (table == null) return;
                // The game's own level mode is the model of every new one.
                GameObject level = table.m_pieces.Find(p => Op(p) != null && Op(p).m_settings.m_level && !p.name.StartsWith("DalriTia"));
                if (level == null) return;
                Mode(SquareMode, Square, level, "Level ground (square)", s => s.m_square = true);
                Mode(RaiseMode, OneWay, level, "Raise to your height", s => s.m_square = false);
                Mode(LowerMode, OneWay, level, "Lower to your height", s => s.m_square = false);
                Mode(RestoreMode, Restore, level, "Restore ground", s =>
                {
                    s.m_level = s.m_raise = s.m_smooth = s.m_paintCleared = s.m_square = false;
                });
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha ao montar os modos da enxada: " + e.Message);
            }
        }

        /// <summary>
        /// Adds a copy of the model once while its setting is on, and takes it out when it is off.
        /// The copy lies under an inactive shelf, so it never applies itself.
        /// </summary>
        private static void Mode(string name, bool on, GameObject model, string label, Action<TerrainOp.Settings> setup)
        {
            int at = table.m_pieces.FindIndex(p => p != null && p.name == name);
            if (!on)
            {
                if (at >= 0) table.m_pieces.RemoveAt(at);
                return;
            }
            if (at >= 0) return;
            if (shelf == null)
            {
                shelf = new GameObject("DalriTiaHoeShelf");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
            }
            GameObject piece = UnityEngine.Object.Instantiate(model, shelf.transform);
            piece.name = name;
            piece.GetComponent<Piece>().m_name = label;
            setup(piece.GetComponent<TerrainOp>().m_settings);
            if (name == SquareMode) SquareMark(piece);
            table.m_pieces.Add(piece);
            Debug.Log("[QOL TORDETOR] [Hoe] modo novo na enxada: " + label);
        }

        /// <summary>
        /// A ring of four segments turned 45 degrees is a square. Its corners reach the corners of
        /// the leveled square, so squares placed side by side meet.
        /// </summary>
        private static void SquareMark(GameObject piece)
        {
            CircleProjector mark = piece.GetComponentInChildren<CircleProjector>(true);
            if (mark == null) return;
            mark.m_nrOfSegments = 4;
            mark.m_radius *= Mathf.Sqrt(2f);
            mark.transform.localRotation = Quaternion.Euler(0f, 45f, 0f);
        }

        [HarmonyPatch(typeof(TerrainOp), "OnPlaced")]
        [HarmonyPrefix]
        private static void Shape(TerrainOp __instance)
        {
            placing = null;
            try
            {
                string name = Utils.GetPrefabName(__instance.gameObject);
                if (table == null || !table.m_pieces.Exists(p => p != null && p.name == name)) return;
                TerrainOp.Settings s = __instance.m_settings;
                if (name == RaiseMode || name == LowerMode)
                {
                    placing = name;
                    AtPlayer(__instance);
                }
                else if (name == RestoreMode)
                {
                    GiveBack(__instance);
                }
                else if (FullLevel && Input.GetKey(Key) && (s.m_level || s.m_raise || s.m_smooth))
                {
                    // Only this placed copy changes: the tool levels its whole circle, at least
                    // Radius wide, in one click.
                    float radius = Mathf.Max(Radius, Mathf.Max(s.m_level ? s.m_levelRadius : 0f,
                        Mathf.Max(s.m_raise ? s.m_raiseRadius : 0f, s.m_smooth ? s.m_smoothRadius : 0f)));
                    s.m_level = true;
                    s.m_levelRadius = radius;
                    s.m_raise = false;
                    s.m_smooth = false;
                    if (PlayerHeight) AtPlayer(__instance);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no nivelamento da enxada: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(TerrainOp), "OnPlaced")]
        [HarmonyFinalizer]
        private static void Placed() => placing = null;

        /// <summary>Moves the operation to the character's height, offset included.</summary>
        private static void AtPlayer(TerrainOp op)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;
            Vector3 at = op.transform.position;
            at.y = local.transform.position.y - op.m_settings.m_levelOffset;
            op.transform.position = at;
        }

        [HarmonyPatch(typeof(TerrainComp), "LevelTerrain")]
        [HarmonyPrefix]
        private static void BeforeLevel(TerrainComp __instance, out float[] __state)
        {
            __state = placing != null ? (float[])LevelRef(__instance).Clone() : null;
        }

        /// <summary>
        /// The one-way modes keep only the changes that go their way: raise-only undoes every
        /// vertex the leveling lowered, lower-only every vertex it raised.
        /// </summary>
        [HarmonyPatch(typeof(TerrainComp), "LevelTerrain")]
        [HarmonyPostfix]
        private static void OneWayOnly(TerrainComp __instance, float[] __state)
        {
            try
            {
                if (__state == null) return;
                float[] delta = LevelRef(__instance);
                bool up = placing == RaiseMode;
                for (int i = 0; i < delta.Length; i++)
                {
                    if (up ? delta[i] < __state[i] : delta[i] > __state[i]) delta[i] = __state[i];
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no nivelamento de um lado só: " + e.Message);
            }
        }

        /// <summary>
        /// Clears every height and paint change inside the circle. The game's own pass after this
        /// shows the generated ground there again.
        /// </summary>
        private static void GiveBack(TerrainOp op)
        {
            TerrainComp comp = TerrainComp.FindTerrainCompiler(op.transform.position);
            if (comp == null) return;
            Heightmap map = MapRef(comp);
            int width = WidthRef(comp);
            map.WorldToVertex(op.transform.position, out int cx, out int cy);
            float r = op.m_settings.m_levelRadius / map.m_scale;
            float[] level = LevelRef(comp), smooth = SmoothRef(comp);
            bool[] height = HeightSetRef(comp), paint = PaintSetRef(comp);
            for (int y = 0; y < width; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > r * r) continue;
                    int i = y * width + x;
                    level[i] = 0f;
                    smooth[i] = 0f;
                    height[i] = false;
                    paint[i] = false;
                }
            }
        }

        /// <summary>
        /// While SizeKey is held with the hoe in hand, the arrows step the size of every mode
        /// between the game's and MaxSize times it.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                if (SizeKey == KeyCode.None || table == null || !Input.GetKey(SizeKey) || !ExtraSlots.CanTakeInput()) return;
                int by = Input.GetKeyDown(KeyCode.RightArrow) ? 1 : Input.GetKeyDown(KeyCode.LeftArrow) ? -1 : 0;
                Player local = Player.m_localPlayer;
                if (by == 0 || local == null || RightRef(local)?.m_shared.m_buildPieces != table) return;
                float was = size;
                size = Mathf.Clamp(size + by * Step, 1f, Mathf.Max(1f, MaxSize));
                if (size == was) return;
                foreach (GameObject piece in table.m_pieces) Resize(piece);
                Debug.Log("[QOL TORDETOR] [Hoe] círculo da enxada em " + size + "x o do jogo");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[QOL TORDETOR] falha no tamanho da enxada: " + e.Message);
            }
        }

        private static void Resize(GameObject piece)
        {
            TerrainOp op = Op(piece);
            if (op == null) return;
            TerrainOp.Settings s = op.m_settings;
            CircleProjector mark = piece.GetComponentInChildren<CircleProjector>(true);
            if (!gameSize.TryGetValue(op, out float[] game))
                gameSize[op] = game = new[] { s.m_levelRadius, s.m_raiseRadius, s.m_smoothRadius, s.m_paintRadius, mark != null ? mark.m_radius : 0f };
            s.m_levelRadius = game[0] * size;
            s.m_raiseRadius = game[1] * size;
            s.m_smoothRadius = game[2] * size;
            s.m_paintRadius = game[3] * size;
            if (mark != null) mark.m_radius = game[4] * size;
        }
    }
}
