using System;
using System.Collections.Generic;
using Fams;

namespace IxreNia;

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

    internal static Spine.SkeletonData Load(EditIfFamAdd.FamType fam) => throw new InvalidOperationException("no skeleton of " + fam + " is loaded");

    internal static Pose GetPose(EditIfFamAdd.FamType fam, string skin, string animation, float time) => throw new InvalidOperationException("no skeleton of " + fam + " is loaded");

    internal static void Draw(Pose pose, float scale, float x, float y) { }
}
