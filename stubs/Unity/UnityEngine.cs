// Stand-in for the Unity engine's UnityEngine namespace: only what the game's scripts call.
using System;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class Component : Object
    {
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
