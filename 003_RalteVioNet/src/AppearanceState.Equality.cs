/*
 * Compares two appearance states field by field, returning true only when each pair of fields
 * matches.
 */
namespace RalteVio.Net
{
    public partial struct AppearanceState
    {
        /// <summary>
        /// All fourteen fields, the same ones GetHashCode combines; Equals(object) and ==/!= come
        /// here.
        /// </summary>
        public bool Equals(AppearanceState other)
        {
            // The && chain stops at the first field that differs. A new appearance field must be
            // added to this chain, or two states that differ only in that field would compare
            // equal.
            return Body.Equals(other.Body) && Skin.Equals(other.Skin) && Head.Equals(other.Head)
                && Face.Equals(other.Face) && Eyes.Equals(other.Eyes) && Hair.Equals(other.Hair)
                && HairColor.Equals(other.HairColor) && Top.Equals(other.Top) && Bottom.Equals(other.Bottom)
                && Shoes.Equals(other.Shoes) && Accessories.Equals(other.Accessories)
                && TopColor.Equals(other.TopColor) && BottomColor.Equals(other.BottomColor)
                && ShoesColor.Equals(other.ShoesColor);
        }
    }
}
