using System;
using System.Collections.Generic;
using Fams;
using Spine;
using UnityEngine;

namespace IxreNia;

/// <summary>
/// A fam's Spine skeleton, as the game has it loaded, posed and drawn flat: the map's figures
/// and the heads cut from them.
/// </summary>
internal static class SpineFigure
{
    internal sealed class Batch
    {
        public string Slot;
        public string Attachment;
        public float[] Vertices;
    }

    internal sealed class Pose
    {
        public float Width, Height, MinX, MinY;
        public readonly List<Batch> Batches = new List<Batch>();
    }

    /// <summary>The fam's skeleton data among the loaded assets, named after the fam; throws when it is not loaded.</summary>
    internal static SkeletonData Load(EditIfFamAdd.FamType fam)
    {
        foreach (var asset in Resources.FindObjectsOfTypeAll<Spine.Unity.SkeletonDataAsset>())
            if (asset != null && string.Equals(asset.name, fam.ToString(), StringComparison.OrdinalIgnoreCase))
                return asset.GetSkeletonData(true);
        throw new InvalidOperationException("the skeleton of " + fam + " is not loaded");
    }

    /// <summary>The skin's attachments, posed by the animation at this time, in world space.</summary>
    internal static Pose GetPose(EditIfFamAdd.FamType fam, string skin, string animation, float time)
    {
        SkeletonData data = Load(fam);
        Skeleton skeleton = new Skeleton(data);
        skeleton.SetSkin(data.FindSkin(skin) ?? data.DefaultSkin);
        skeleton.SetSlotsToSetupPose();
        Spine.Animation clip = data.FindAnimation(animation);
        if (clip != null) clip.Apply(skeleton, time);
        skeleton.UpdateWorldTransform();

        Pose pose = new Pose();
        float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
        foreach (Slot slot in skeleton.DrawOrder)
        {
            RegionAttachment region = slot.Attachment as RegionAttachment;
            if (region == null) continue;
            float[] vertices = new float[8];
            region.ComputeWorldVertices(slot.Bone, vertices, 0);
            pose.Batches.Add(new Batch { Slot = slot.Data.Name, Attachment = region.Name, Vertices = vertices });
            for (int v = 0; v + 1 < vertices.Length; v += 2)
            {
                left = Mathf.Min(left, vertices[v]); right = Mathf.Max(right, vertices[v]);
                bottom = Mathf.Min(bottom, vertices[v + 1]); top = Mathf.Max(top, vertices[v + 1]);
            }
        }
        if (pose.Batches.Count == 0) return pose;
        pose.MinX = left; pose.MinY = bottom; pose.Width = right - left; pose.Height = top - bottom;
        return pose;
    }

    /// <summary>Draws the pose's quads as triangles into the active render texture, its corner at (x, y).</summary>
    internal static void Draw(Pose pose, float scale, float x, float y)
    {
        GL.Begin(GL.TRIANGLES);
        foreach (Batch batch in pose.Batches)
            foreach (int corner in new[] { 0, 1, 2, 2, 3, 0 })
                GL.Vertex3(x + (batch.Vertices[corner * 2] - pose.MinX) * scale, y + (batch.Vertices[corner * 2 + 1] - pose.MinY) * scale, 0f);
        GL.End();
    }
}
