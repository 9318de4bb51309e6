// Stand-in for the Spine runtime that the game ships (Spine and Spine.Unity): skeleton data with
// bones, slots, skins of rectangle attachments and animations that move bones, posed in world
// space. Not the Spine runtime: bones only translate, and attachments are plain rectangles.
using System.Collections.Generic;

namespace Spine
{
    public class BoneData
    {
        public string Name;
        public BoneData Parent;
        public float X, Y;
    }

    public class SlotData
    {
        public string Name;
        public BoneData Bone;
        public string AttachmentName;
    }

    public class Attachment
    {
        public Attachment(string name) { Name = name; }
        public string Name { get; }
    }

    // A rectangle centred on (X, Y) in its bone's space.
    public class RegionAttachment : Attachment
    {
        public float X, Y, Width, Height;
        public RegionAttachment(string name) : base(name) { }

        public void ComputeWorldVertices(Bone bone, float[] worldVertices, int offset)
        {
            float left = bone.WorldX + X - Width / 2f, bottom = bone.WorldY + Y - Height / 2f;
            float[] corners = { left, bottom, left + Width, bottom, left + Width, bottom + Height, left, bottom + Height };
            // Here the corners go bottom-left, bottom-right, top-right, top-left, while Spine's
            // RegionAttachment writes bottom-left, upper-left, upper-right, bottom-right.
            corners.CopyTo(worldVertices, offset);
        }
    }

    public class Skin
    {
        public Skin(string name) { Name = name; }
        public string Name { get; }
        public readonly Dictionary<(string, string), Attachment> Attachments = new Dictionary<(string, string), Attachment>();
        public Attachment GetAttachment(string slotName, string name) => Attachments.TryGetValue((slotName, name), out Attachment a) ? a : null;
    }

    // Moves bones by their keyed offsets: each key holds from its time until the next.
    public class Animation
    {
        public Animation(string name) { Name = name; }
        public string Name { get; }
        public readonly Dictionary<string, List<(float Time, float X, float Y)>> Translations = new Dictionary<string, List<(float, float, float)>>();

        public void Apply(Skeleton skeleton, float time)
        {
            foreach (Bone bone in skeleton.Bones)
            {
                if (!Translations.TryGetValue(bone.Data.Name, out var keys)) continue;
                foreach (var key in keys)
                    if (key.Time <= time) { bone.X = bone.Data.X + key.X; bone.Y = bone.Data.Y + key.Y; }
            }
        }
    }

    public class SkeletonData
    {
        public string Name { get; set; }
        public List<BoneData> Bones { get; } = new List<BoneData>();
        public List<SlotData> Slots { get; } = new List<SlotData>();
        public Skin DefaultSkin { get; set; }
        public List<Skin> Skins { get; } = new List<Skin>();
        public List<Animation> Animations { get; } = new List<Animation>();
        public Skin FindSkin(string name) => Skins.Find(s => s.Name == name);
        public Animation FindAnimation(string name) => Animations.Find(a => a.Name == name);
    }

    public class Bone
    {
        public BoneData Data;
        public Bone Parent;
        public float X, Y, WorldX, WorldY;
    }

    public class Slot
    {
        public SlotData Data;
        public Bone Bone;
        public Attachment Attachment;
    }

    public class Skeleton
    {
        private readonly SkeletonData _data;
        private Skin _skin;
        public readonly List<Bone> Bones = new List<Bone>();
        public readonly List<Slot> DrawOrder = new List<Slot>();

        public Skeleton(SkeletonData data)
        {
            _data = data;
            foreach (BoneData b in data.Bones)
                Bones.Add(new Bone { Data = b, Parent = Bones.Find(p => p.Data == b.Parent), X = b.X, Y = b.Y });
            foreach (SlotData s in data.Slots)
                DrawOrder.Add(new Slot { Data = s, Bone = Bones.Find(b => b.Data == s.Bone) });
        }

        /// <summary>
        /// This only stores the skin, so slots change only at SetSlotsToSetupPose. Spine also
        /// attaches the new skin's setup attachments when no skin was set before.
        /// </summary>
        public void SetSkin(Skin skin) => _skin = skin;

        public void SetSlotsToSetupPose()
        {
            foreach (Slot slot in DrawOrder)
                slot.Attachment = (_skin != null ? _skin.GetAttachment(slot.Data.Name, slot.Data.AttachmentName) : null)
                    ?? _data.DefaultSkin?.GetAttachment(slot.Data.Name, slot.Data.AttachmentName);
        }

        // Parents come before their children in the bone list.
        public void UpdateWorldTransform()
        {
            foreach (Bone bone in Bones)
            {
                bone.WorldX = bone.X + (bone.Parent != null ? bone.Parent.WorldX : 0f);
                bone.WorldY = bone.Y + (bone.Parent != null ? bone.Parent.WorldY : 0f);
            }
        }
    }
}

namespace Spine.Unity
{
    // The loaded asset that carries a skeleton's data.
    public class SkeletonDataAsset : UnityEngine.Object
    {
        public SkeletonData Data;
        /// <summary>
        /// This returns whatever Data holds and ignores quiet, while the Spine.Unity asset reads
        /// the data from its files and caches it.
        /// </summary>
        public SkeletonData GetSkeletonData(bool quiet) => Data;
    }
}
