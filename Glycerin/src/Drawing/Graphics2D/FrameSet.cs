/*
 * Holds one integer frame number per slot in a fixed-size array, with content-based equality and
 * hashing, plus copying and a mapping-driven subset.
 */
namespace Glycerin.Drawing.Graphics2D {
    public class FrameSet {
        private int[] frames;
        public int this[int index] {
            get { return frames[index]; }
            set { frames[index] = value; }
        }
        public int Length {
            get { return frames.Length; }
        }

        public FrameSet(int capacity) {
            this.frames = new int[capacity];
        }

        /// <summary>
        /// XORs every slot together, so slot order does not matter: {1,2} and {2,1} both hash to 3,
        /// and an empty set hashes to 0.
        /// </summary>
        public override int GetHashCode() {
            int hCode = 0;
            for (int i = 0; i < this.Length; i++) {
                hCode = hCode ^ this.frames[i];
            }
            return hCode;
        }

        /// <summary>
        /// Equal when the lengths match and each slot matches, whether the other object is a
        /// FrameSet or a plain int array; null and any other type give false.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is FrameSet) {
                FrameSet other = obj as FrameSet;
                if (other.Length != this.Length)
                    return false;
                for (int i = 0; i < this.Length; i++) {
                    if (this.frames[i] != other.frames[i])
                        return false;
                }
                return true;
            }
            else if (obj is int[]) {
                int[] other = obj as int[];
                if (other.Length != this.Length)
                    return false;
                for (int i = 0; i < this.Length; i++) {
                    if (this.frames[i] != other[i])
                        return false;
                }
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Copies each slot into a new array, so later writes to the clone do not reach this set.
        /// </summary>
        public FrameSet Clone() {
            FrameSet set = new FrameSet(this.Length);
            for (int i = 0; i < set.Length; i++) {
                set[i] = this[i];
            }
            return set;
        }

        /// <summary>
        /// Slot i of the result takes this set's value at mapping part i's AnimationIndex, so this
        /// set must have an entry for every index the mapping uses.
        /// </summary>
        public FrameSet Subset(Glycerin.Graphics2D.NMCR.MCBK.Mapping mapping) {
            FrameSet set = new FrameSet(mapping.PartCount);
            for (int i = 0; i < mapping.PartCount; i++) {
                set[i] = this[mapping[i].AnimationIndex];
            }
            return set;
        }
    }
}
