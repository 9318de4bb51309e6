// Stand-in for the Spine runtime that the game ships: skeleton data with its skins and animations.
using System.Collections.Generic;

namespace Spine
{
    public class Animation
    {
        public Animation(string name) { Name = name; }
        public string Name { get; }
    }

    public class Skin
    {
        public Skin(string name) { Name = name; }
        public string Name { get; }
    }

    public class SkeletonData
    {
        public string Name { get; set; }
        public Skin DefaultSkin { get; set; }
        public List<Skin> Skins { get; } = new List<Skin>();
        public List<Animation> Animations { get; } = new List<Animation>();
        public Skin FindSkin(string name) => Skins.Find(s => s.Name == name);
        public Animation FindAnimation(string name) => Animations.Find(a => a.Name == name);
    }
}
