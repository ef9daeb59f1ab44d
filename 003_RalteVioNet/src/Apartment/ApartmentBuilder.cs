using RalteVio.Net.Interactables;
using RalteVio.Shared.Apartment;
using UnityEngine;

namespace RalteVio.Net.Apartment
{
    /// <summary>
    /// Квартира по шаблону на этом пире: дочерний объект Apartment_&lt;id&gt; (план → мир по якорю
    /// шаблона) с полами, потолками и стенами (коллайдеры; рендереры — кроме CollidersOnly), дверями
    /// и точками появления. Всё построенное регистрируется в ApartmentRuntime.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed partial class ApartmentBuilder : MonoBehaviour
    {
        /// <summary>Thickness of the floor and ceiling slabs, below the floor and above the ceiling.</summary>
        public const float SlabThickness = 0.1f;

        public static ApartmentBuilder Instance { get; private set; }

        /// <summary>A batch-mode peer (the dedicated server) builds colliders only: no renderers, no lighting.</summary>
        public static bool CollidersOnly => Application.isBatchMode;

        /// <summary>Id of the template this peer uses; null before the first one.</summary>
        public string BuiltTemplateId { get; private set; }

        private GameObject root;

        private void Awake()
        {
            if (Instance == null) Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            // The geometry goes with the builder, so the registry must not keep describing it.
            if (BuiltTemplateId != null) ApartmentRuntime.Clear();
        }

        /// <summary>
        /// Takes the template the server published. The same id again changes nothing; a template
        /// that cannot be loaded or is invalid is logged and the current one kept.
        /// </summary>
        public void ClientUseTemplate(string templateId)
        {
            if (string.IsNullOrEmpty(templateId) || templateId == BuiltTemplateId) return;
            var template = ApartmentTemplate.LoadFromResources(templateId, out string error);
            var errors = template != null ? template.Validate() : null;
            if (template == null || errors.Count > 0)
            {
                Debug.LogWarning("[RalteVio] apartment: шаблон " + templateId + " не загружен: " + (error ?? string.Join("; ", errors)));
                return;
            }
            // The old apartment is switched off at once (its spawn points and doors leave their
            // registries now) and destroyed at the end of the frame.
            if (root != null)
            {
                root.SetActive(false);
                Destroy(root);
            }
            ApartmentRuntime.BeginBuild(template);
            BuiltTemplateId = templateId;
            root = new GameObject("Apartment_" + templateId);
            root.transform.SetParent(transform, false);
            root.transform.SetPositionAndRotation(template.RootPosition, template.RootRotation);

            foreach (var room in template.Rooms)
            {
                Vector2 min = ApartmentTemplate.P(room.Polygon[0]), max = min;
                foreach (var p in room.Polygon)
                {
                    min = Vector2.Min(min, ApartmentTemplate.P(p));
                    max = Vector2.Max(max, ApartmentTemplate.P(p));
                }
                var size = new Vector3(max.x - min.x, SlabThickness, max.y - min.y);
                var mid = (min + max) * 0.5f;
                Piece(root.transform, "Floor_" + room.Id, new Vector3(mid.x, -SlabThickness * 0.5f, mid.y), size, room.Floor);
                var ceiling = Piece(root.transform, "Ceiling_" + room.Id, new Vector3(mid.x, template.RoomHeight(room) + SlabThickness * 0.5f, mid.y), size, room.Ceiling);
                ApartmentRuntime.AddCeilingRenderer(ceiling.GetComponent<Renderer>());
            }

            int doors = 0;
            for (int i = 0; i < template.Walls.Count; i++) BuildWall(template, i, ref doors);

            for (int i = 0; i < template.Spawns.Count; i++)
            {
                var spawn = template.Spawns[i];
                var marker = new GameObject("SpawnPoint_" + i);
                marker.transform.SetParent(root.transform, false);
                marker.transform.localPosition = new Vector3(spawn.Pos[0], spawn.Pos[1], spawn.Pos[2]);
                marker.transform.localRotation = Quaternion.Euler(0f, spawn.Yaw, 0f);
                marker.AddComponent<SpawnPoint>();
            }
            ApartmentRuntime.EndBuild();
            Debug.Log("[RalteVio] apartment: template " + templateId + " rooms=" + template.Rooms.Count + " walls=" + template.Walls.Count + " doors=" + doors + " spawns=" + template.Spawns.Count);
        }

        /// <summary>
        /// Wall_&lt;index&gt; sits at the wall's A end turned so that local x runs along the wall and
        /// local z across it towards the inner face (the wall-local frame of ApartmentWallFaces and
        /// DoorInteractable). Its solid parts are boxes; doors get a DoorInteractable, windows a pane.
        /// </summary>
        private void BuildWall(ApartmentTemplate template, int index, ref int doors)
        {
            var shape = ApartmentWallFaces.Shape(template, index);
            if (shape == null) return;
            var wall = template.Walls[index];
            var go = new GameObject("Wall_" + index);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = new Vector3(shape.A.x, 0f, shape.A.y);
            go.transform.localRotation = Quaternion.LookRotation(new Vector3(shape.Left.x, 0f, shape.Left.y), Vector3.up);
            float depth = shape.Half * 2f;
            foreach (var r in shape.Rects)
                Piece(go.transform, "Solid", new Vector3((r.U0 + r.U1) * 0.5f, (r.V0 + r.V1) * 0.5f, 0f), new Vector3(r.U1 - r.U0, r.V1 - r.V0, depth), wall.Inner);

            foreach (var opening in wall.Openings)
            {
                Vector2 span = ApartmentTemplate.OpeningSpan(opening);
                float width = span.y - span.x;
                if (opening.Type == "door")
                {
                    var spec = new InteractPlan.DoorSpec
                    {
                        Index = doors++, Mid = (span.x + span.y) * 0.5f, Height = opening.Height,
                        U0 = span.x, U1 = span.y, Half = shape.Half, Swing = width,
                    };
                    var door = new GameObject("Door_" + spec.Index);
                    door.transform.SetParent(go.transform, false);
                    Transform leaf = null;
                    if (!CollidersOnly)
                    {
                        // The leaf's origin is its hinge at the U0 edge; the panel reaches along +x.
                        var panel = Visual(door.transform, "Leaf", new Vector3(-width * 0.5f, 0f, 0f),
                            new Bounds(new Vector3(width * 0.5f, spec.Height * 0.5f, 0f), new Vector3(width, spec.Height, 0.04f)), null);
                        ApartmentRuntime.AddOpeningRenderer(panel, true);
                        leaf = panel.transform;
                    }
                    door.AddComponent<DoorInteractable>().Setup(spec, go.transform, leaf, 0f);
                }
                else if (!opening.IsDoor && !CollidersOnly)
                {
                    var pane = Visual(go.transform, "Glass", new Vector3((span.x + span.y) * 0.5f, opening.Sill + opening.Height * 0.5f, 0f),
                        new Bounds(Vector3.zero, new Vector3(width, opening.Height, 0.02f)), null);
                    ApartmentRuntime.AddOpeningRenderer(pane, false);
                }
            }

            ApartmentRuntime.AddWall(new ApartmentWallInfo
            {
                Center = go.transform.TransformPoint(new Vector3((shape.UStart + shape.UEnd) * 0.5f, shape.Height * 0.5f, 0f)),
                Normal = go.transform.forward,
                Length = shape.Length,
                Renderers = go.GetComponentsInChildren<Renderer>(true),
            }, go.GetComponentsInChildren<Collider>(true));
        }

        /// <summary>A solid box: its collider, and its renderer unless CollidersOnly.</summary>
        private static GameObject Piece(Transform parent, string name, Vector3 localCenter, Vector3 size, string material)
        {
            var go = CollidersOnly ? new GameObject(name) : Visual(parent, name, localCenter, new Bounds(Vector3.zero, size), material).gameObject;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localCenter;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>A renderer whose mesh spans the given local bounds, with the kit material of that id.</summary>
        private static Renderer Visual(Transform parent, string name, Vector3 localPosition, Bounds bounds, string material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = bounds };
            var renderer = go.AddComponent<MeshRenderer>();
            var kit = ApartmentKitRegistry.Load();
            var entry = kit != null ? kit.FindMaterial(material) : null;
            if (entry != null) renderer.sharedMaterial = entry.material;
            return renderer;
        }
    }
}
