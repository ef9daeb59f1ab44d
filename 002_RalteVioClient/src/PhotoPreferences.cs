/*
 * Declares the option sets for photo filter, focus mode and frame style.
 */
using UnityEngine;

namespace RalteVio.Client
{
    public enum PhotoFilter { None, Warm, Film, Mono, Sepia }
    public enum PhotoFocus  { Off, Center, Click }
    public enum PhotoFrame  { None, Polaroid, ThinWhite }
}
