/*
 * Describes one spoken word of a number sentence: its name, an Option, a pause length and the
 * audio path that NumberSentenceAudioClipProvider later resolves for it. Names containing WAIT
 * carry a pause length after the prefix and are reduced to plain WAIT. Equality and hashing use
 * only Name and Option.
 */
using System;
using System.Globalization;

namespace VALROVIA.NumberSentenceToSpeech {
    public class NumberInfo : IEquatable<NumberInfo> {
        public string Name { get; set; }
        public Option Option { get; set; }
        public float WaitLength { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Path is only set once the provider has resolved the word, so read this afterwards.
        /// </summary>
        public bool IsWebAsset => Path.StartsWith("https://");

        public NumberInfo(string name, Option option) {
            Name = name;
            Option = option;
            WaitLength = 1;

            // handle wait length for names with a number format e.g 'WAIT3.5'
            if (name.ToUpper().Contains("WAIT")) {
                // Substring(4) drops the first four characters, e.g. "WAIT3.5" gives "3.5" and
                // WaitLength 3.5; if parsing fails, WaitLength stays 1.
                var digit = name.Substring(4);
                float lengthParsed = 1;

                if (float.TryParse(digit, NumberStyles.Number, CultureInfo.InvariantCulture, out lengthParsed))
                    WaitLength = lengthParsed;
                
                // Reducing the name to WAIT lets the provider's Name == "WAIT" check match every
                // pause.
                Name = "WAIT";
            }
        }

        public override string ToString() {
            return string.Format("Name: {0}, Option: {1}", Name, Option);
        }

        public bool Equals(NumberInfo other) {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // WaitLength and Path are ignored, so pauses of different lengths compare equal.
            return Name == other.Name && Option == other.Option;
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((NumberInfo) obj);
        }

        public override int GetHashCode() {
            unchecked {
                // Hashes the same two fields Equals compares, keeping equal objects on equal
                // hashes.
                return ((Name != null ? Name.GetHashCode() : 0) * 397) ^ Option.GetHashCode();
            }
        }
    }
}
