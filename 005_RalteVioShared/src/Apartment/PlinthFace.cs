/*
 * Plain data for one face: vertex positions, texture coordinates, a normal and a kind label.
 */
using UnityEngine;

namespace RalteVio.Shared.Apartment
{
    public struct PlinthFace
    {
        public Vector3[] Points;
        public Vector2[] Uv;
        public Vector3 Normal;
        public string Kind;
    }
}
