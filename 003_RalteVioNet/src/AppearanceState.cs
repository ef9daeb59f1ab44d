/*
 * Holds an avatar's chosen parts and layer tints as fixed-size strings so the whole look travels
 * over Netcode as one value type. NetworkSerialize carries the fourteen fields in a fixed order
 * that sender and receiver share. FromDto and ToDto convert to and from the protocol
 * AppearanceDto. Slots that are empty come back out as null, and the accessory list is packed into
 * one comma-joined string, then split back apart. Equality and the hash both cover every field, so
 * a changed slot counts as a new value.
 */
using System;
using System.Collections.Generic;
using RalteVio.Shared.Protocol;
using Unity.Collections;
using Unity.Netcode;

namespace RalteVio.Net
{
    // Avatar part ids plus per-layer tint ids, networked as fixed-size strings
    // (FixedString64 per slot, FixedString128 for the comma-separated accessories).
    // Value equality (IEquatable + ==/!=) lets the struct live in a NetworkVariable.
    [Serializable]
    public partial struct AppearanceState : INetworkSerializable, IEquatable<AppearanceState>
    {
        public FixedString64Bytes Body;
        public FixedString64Bytes Skin;
        public FixedString64Bytes Head;
        public FixedString64Bytes Face;
        public FixedString64Bytes Eyes;
        public FixedString64Bytes Hair;
        public FixedString64Bytes HairColor;
        public FixedString64Bytes Top;
        public FixedString64Bytes Bottom;
        public FixedString64Bytes Shoes;
        public FixedString128Bytes Accessories;  // comma-separated part ids, <=128 chars
        public FixedString64Bytes TopColor;      // palette id of the layer's color
        public FixedString64Bytes BottomColor;
        public FixedString64Bytes ShoesColor;

        /// <summary>
        /// The reader and the writer walk the fields in this exact order, and the stream holds no
        /// field names. Reordering or inserting a field on one side only would shift every later
        /// field onto the wrong slot.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Body);
            serializer.SerializeValue(ref Skin);
            serializer.SerializeValue(ref Head);
            serializer.SerializeValue(ref Face);
            serializer.SerializeValue(ref Eyes);
            serializer.SerializeValue(ref Hair);
            serializer.SerializeValue(ref HairColor);
            serializer.SerializeValue(ref Top);
            serializer.SerializeValue(ref Bottom);
            serializer.SerializeValue(ref Shoes);
            serializer.SerializeValue(ref Accessories);
            serializer.SerializeValue(ref TopColor);
            serializer.SerializeValue(ref BottomColor);
            serializer.SerializeValue(ref ShoesColor);
        }

        public override bool Equals(object obj) => obj is AppearanceState s && Equals(s);

        public override int GetHashCode()
        {
            // Unchecked lets the multiply-add wrap on overflow instead of throwing in a checked
            // build.
            unchecked
            {
                // Seeding with 17 and multiplying by 31 per step folds the fields in by position.
                // Swapping the values of two slots therefore usually yields a different hash.
                int h = 17;
                h = h * 31 + Body.GetHashCode();
                h = h * 31 + Skin.GetHashCode();
                h = h * 31 + Head.GetHashCode();
                h = h * 31 + Face.GetHashCode();
                h = h * 31 + Eyes.GetHashCode();
                h = h * 31 + Hair.GetHashCode();
                h = h * 31 + HairColor.GetHashCode();
                h = h * 31 + Top.GetHashCode();
                h = h * 31 + Bottom.GetHashCode();
                h = h * 31 + Shoes.GetHashCode();
                h = h * 31 + Accessories.GetHashCode();
                h = h * 31 + TopColor.GetHashCode();
                h = h * 31 + BottomColor.GetHashCode();
                h = h * 31 + ShoesColor.GetHashCode();
                return h;
            }
        }

        public static bool operator ==(AppearanceState a, AppearanceState b) => a.Equals(b);

        public static bool operator !=(AppearanceState a, AppearanceState b) => !a.Equals(b);

        public static AppearanceState FromDto(AppearanceDto dto)
        {
            var n = default(AppearanceState);
            // A null DTO gives the default struct, with every slot empty.
            if (dto == null) return n;
            n.Body = FixedStrings.To64(dto.Body);
            n.Skin = FixedStrings.To64(dto.Skin);
            n.Head = FixedStrings.To64(dto.Head);
            n.Face = FixedStrings.To64(dto.Face);
            n.Eyes = FixedStrings.To64(dto.Eyes);
            n.Hair = FixedStrings.To64(dto.Hair);
            n.HairColor = FixedStrings.To64(dto.HairColor);
            n.Top = FixedStrings.To64(dto.Top);
            n.Bottom = FixedStrings.To64(dto.Bottom);
            n.Shoes = FixedStrings.To64(dto.Shoes);
            n.TopColor = FixedStrings.To64(dto.TopColor);
            n.BottomColor = FixedStrings.To64(dto.BottomColor);
            n.ShoesColor = FixedStrings.To64(dto.ShoesColor);
            // A null or empty accessory list leaves Accessories at its default empty value.
            if (dto.Accessories != null && dto.Accessories.Count > 0)
            {
                var safe = new System.Collections.Generic.List<string>(dto.Accessories.Count);
                foreach (var a in dto.Accessories)
                {
                    // An entry that holds a comma is skipped, because ToDto would split it into
                    // two ids. Null and empty entries are skipped too, and the kept ones are
                    // trimmed. For example, ["hat", " ring ", "a,b", ""] becomes "hat,ring".
                    if (!string.IsNullOrEmpty(a) && a.IndexOf(',') < 0) safe.Add(a.Trim());
                }
                // A whitespace-only entry survives the check but trims to "", which leaves an
                // empty segment such as "hat,,ring". ToDto drops that segment again.
                n.Accessories = FixedStrings.To128(string.Join(",", safe));
            }
            return n;
        }

        public AppearanceDto ToDto()
        {
            var dto = new AppearanceDto();
            // NullIfEmpty turns each empty fixed string into null, so an unset slot reads as
            // absent in the DTO rather than as "".
            dto.Body = NullIfEmpty(Body.ToString());
            dto.Skin = NullIfEmpty(Skin.ToString());
            dto.Head = NullIfEmpty(Head.ToString());
            dto.Face = NullIfEmpty(Face.ToString());
            dto.Eyes = NullIfEmpty(Eyes.ToString());
            dto.Hair = NullIfEmpty(Hair.ToString());
            dto.HairColor = NullIfEmpty(HairColor.ToString());
            dto.Top = NullIfEmpty(Top.ToString());
            dto.Bottom = NullIfEmpty(Bottom.ToString());
            dto.Shoes = NullIfEmpty(Shoes.ToString());
            dto.TopColor = NullIfEmpty(TopColor.ToString());
            dto.BottomColor = NullIfEmpty(BottomColor.ToString());
            dto.ShoesColor = NullIfEmpty(ShoesColor.ToString());
            // The accessory list is always allocated, so callers get an empty list rather than
            // null when no accessories are set.
            dto.Accessories = new List<string>();
            string acc = Accessories.ToString();
            if (!string.IsNullOrEmpty(acc))
            {
                foreach (var p in acc.Split(','))
                {
                    // Empty pieces are dropped, so "hat,,ring" yields ["hat", "ring"].
                    if (p.Length > 0) dto.Accessories.Add(p);
                }
            }
            return dto;
        }

        private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;
    }
}
