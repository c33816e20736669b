/*
 * Parses an animation file into ABNK, then into LABL and UEXT when SectionCount shows they exist,
 * seeking by each SectionSize so every section starts where the previous one ends. ABNK reads all
 * animation records first, then each animation's frame references, then its frame records.
 * References must come first, because each frame is found through its reference's FrameDataOffset.
 * The animation's dataType picks the frame layout: type 0 has no transform, type 1 has rotation,
 * scale and displacement, and type 2 has displacement only.
 */
using System.IO;

namespace Glycerin.Graphics2D
{
    public class NANR : NitroFile
    {
        public ABNK Abnk { get; private set; }
        public LABL Labl { get; private set; }
        public UEXT Uext { get; private set; }

        public NANR(BinaryReader reader)
            : base(reader, "RNAN")
        {
            // Adding SectionSize to this start reaches the next section, however far ABNK's own
            // seeks moved the stream.
            long sectionStart = reader.BaseStream.Position;

            Abnk = new ABNK(reader);
            reader.BaseStream.Position = sectionStart + Abnk.SectionSize;
            sectionStart = reader.BaseStream.Position;
            // With fewer sections, Labl and Uext stay null, which string.Concat in ToString turns
            // into empty text.
            if (SectionCount >= 2)
            {
                Labl = new LABL(reader);
                if (SectionCount >= 3)
                {
                    reader.BaseStream.Position = sectionStart + Labl.SectionSize;
                    Uext = new UEXT(reader);
                }
            }
            Logger.LogLine(ToString());
        }

        public override string ToString()
        {
            return string.Concat("NANR: ", Abnk, "\n", Labl, "\n", Uext);
        }

        public class ABNK : NitroSection
        {
            public int AnimationCount { get; private set; }
            private Animation[] animations;

            public Animation this[int index]
            {
                get { return animations[index]; }
            }

            internal ABNK(BinaryReader reader) : base(reader, "KNBA")
            {
                // Every header offset is relative to baseOffset. The header holds a 16-bit
                // animation count, a skipped 16-bit value, and then the animation, reference and
                // frame-data offsets.
                long baseOffset = reader.BaseStream.Position;
                AnimationCount = reader.ReadUInt16();
                reader.ReadUInt16();

                uint animDataOffset = reader.ReadUInt32();
                uint animRefOffset = reader.ReadUInt32();
                uint frameDataOffset = reader.ReadUInt32();

                reader.BaseStream.Position = baseOffset + animDataOffset;
                animations = new Animation[AnimationCount];
                for (int i = 0; i < AnimationCount; ++i)
                    animations[i] = new Animation(reader);

                // Each animation's references start at the reference area plus that animation's
                // FirstRefOffset.
                long refsOffset = baseOffset + animRefOffset;
                for (int i = 0; i < AnimationCount; ++i)
                {
                    reader.BaseStream.Position = refsOffset + animations[i].FirstRefOffset;
                    animations[i].FillReferences(reader);
                }
                // Every animation gets the same frame-data base, and its references'
                // FrameDataOffset values count from it. FillReferences must already have run,
                // because FillFrames reads those references.
                long frameOffset = baseOffset + frameDataOffset;
                for (int i = 0; i < AnimationCount; ++i)
                {
                    reader.BaseStream.Position = frameOffset;
                    animations[i].FillFrames(reader);
                }
            }

            public override string ToString()
            {
                string result = "ABNK: " + AnimationCount + " animations present.";
                for (int i = 0; i < AnimationCount; ++i)
                {
                    Animation anim = animations[i];

                    result += "\n" + i + "->" + anim.ToString();
                    for (int j = 0; j < anim.FrameCount; ++j)
                        result += "\n" +
                                  string.Format("  Frame {0}, delay {1};\n    ", j, anim.GetDelay(j)) +
                                  anim[j];
                }
                return result;
            }

            /// <summary>
            /// Holds one animation's 16-byte record: frame count, frame data type, two asserted
            /// values, and the offset of its first reference. frameRefs is sized in the constructor
            /// but filled only by FillReferences.
            /// </summary>
            public class Animation
            {
                public int FrameCount { get; private set; }
                private ushort dataType, unknown1;
                private uint unknown2;
                private FrameRef[] frameRefs;
                internal uint FirstRefOffset { get; private set; }

                private FrameData[] frames;
                public FrameData this[int index]
                {
                    get { return frames[index]; }
                }

                public int GetDelay(int frameIndex)
                {
                    return frameRefs[frameIndex].Delay;
                }

                /// <summary>
                /// Only frames with a delay above zero are counted: delays 4, 0, 6 give 2 here,
                /// while Length sums them to 10.
                /// </summary>
                public int Non0LengthFrameCount
                {
                    get
                    {
                        int result = 0;
                        for (int i = 0; i < FrameCount; ++i)
                            if (GetDelay(i) > 0) result++;
                        return result;
                    }
                }

                public int Length
                {
                    get
                    {
                        int result = 0;
                        for (int i = 0; i < FrameCount; ++i)
                            result += GetDelay(i);
                        return result;
                    }
                }

                internal Animation(BinaryReader reader)
                {
                    FrameCount = reader.ReadInt32();
                    dataType = reader.ReadUInt16();
                    Utils.AssertIDE(dataType <= 2, "Unknown animation data type " + dataType);
                    unknown1 = reader.ReadUInt16();
                    Utils.AssertIDE(unknown1 == 1 || unknown1 == 2, "Unknown value 1 is not 1 or 2 but {0:X}", unknown1);
                    unknown2 = reader.ReadUInt32();
                    Utils.AssertIDE(unknown2 == 1 || unknown2 == 2, "Unknown value 2 is not 1 or 2 but {0:X}", unknown2);
                    FirstRefOffset= reader.ReadUInt32();
                    frameRefs = new FrameRef[FrameCount];
                }

                internal void FillReferences(BinaryReader reader)
                {
                    for (int i = 0; i < FrameCount; ++i)
                        frameRefs[i] = new FrameRef(reader);
                }

                /// <summary>
                /// Each record is read at the shared base plus its reference's FrameDataOffset, so
                /// references with equal offsets read the same bytes.
                /// </summary>
                internal void FillFrames(BinaryReader reader)
                {
                    frames = new FrameData[FrameCount];
                    long frameDataBase = reader.BaseStream.Position;
                    for (int i = 0; i < FrameCount; ++i)
                    {
                        reader.BaseStream.Position = frameDataBase + frameRefs[i].FrameDataOffset;
                        // A dataType outside 0 to 2 matches no case and leaves that frame null.
                        switch (dataType)
                        {
                            case 0: frames[i] = new FrameData0(reader);break;
                            case 1: frames[i] = new FrameData1(reader);break;
                            case 2: frames[i] = new FrameData2(reader);break;
                        }
                    }
                }

                public override string ToString()
                {
                    return string.Format("Anim: #0x{0:x}, type {1:x}, u1:{2:x}, u2:{3:x}, offset:0x{4:X}",
                        FrameCount, dataType, unknown1, unknown2, FirstRefOffset);
                }
            }

            /// <summary>
            /// A reference is 8 bytes: the frame-data offset, a 16-bit delay, and a trailing word
            /// asserted to be 0xBEEF.
            /// </summary>
            public class FrameRef
            {
                public uint FrameDataOffset { get; private set; }
                public ushort Delay { get; private set; }

                internal FrameRef(BinaryReader reader)
                {
                    FrameDataOffset = reader.ReadUInt32();
                    Delay = reader.ReadUInt16();
                    int beef = reader.ReadUInt16();

                    Utils.AssertIDE(beef == 0xBEEF, "BEEF constant is not BEEF but 0x{0:X}", beef);
                }

                public override string ToString()
                {
                    return string.Format("FRef: @0x{0:X3}, T={1:X2}", FrameDataOffset, Delay);
                }
            }

            /// <summary>
            /// Every frame record starts with the 16-bit FrameIdx read in the base constructor, and
            /// subclasses read the rest. Types without a transform keep the default raw scale and
            /// zero rotation, which XScale, YScale and Rotation convert through DSMath.
            /// </summary>
            public abstract class FrameData
            {
                public ushort FrameIdx { get; private set; }

                public abstract short XDisplacement { get; }
                public abstract short YDisplacement { get; }

                public virtual uint RawXScale
                {
                    get { return 4096; } // denotes 1.0f;
                }
                public virtual uint RawYScale
                {
                    get { return 4096; } // denotes 1.0f;
                }
                public virtual ushort RawRotation
                {
                    get { return 0; }
                }

                public float XScale
                {
                    get { return DSMath.IntToF32(RawXScale); }
                }
                public float YScale
                {
                    get { return DSMath.IntToF32(RawYScale); }
                }
                public float Rotation
                {
                    get { return DSMath.ShortToV16(RawRotation); }
                }

                protected FrameData(BinaryReader reader)
                {
                    FrameIdx = reader.ReadUInt16();
                }

                public override string ToString()
                {
                    string result = GetType().Name + ": ";
                    result += FrameIdx.ToString("X4") + " ";
                    return result;
                }
            }

            public class FrameData0 : FrameData
            {
                private ushort garbage;
                public override short XDisplacement
                {
                    get { return 0; }
                }
                public override short YDisplacement
                {
                    get { return 0; }
                }

                /// <summary>
                /// If the stream ends before this word, 0xCCCC is stored instead, so a record at
                /// the very end still loads. The stored word is used only by ToString.
                /// </summary>
                internal FrameData0(BinaryReader reader) : base(reader)
                {
                    try
                    {
                        garbage = reader.ReadUInt16();
                    } catch (EndOfStreamException)
                    {
                        garbage = 0xCCCC;
                    }
                }

                public override string ToString()
                {
                    string result = base.ToString();
                    result += garbage.ToString("X4");
                    return result;
                }
            }

            public class FrameData1 : FrameData
            {
                private ushort rotation;
                private uint scaleX, scaleY;
                private short xdisp, ydisp;

                public override short XDisplacement { get { return xdisp; } }
                public override short YDisplacement { get { return ydisp; } }
                public override uint RawXScale
                {
                    get { return scaleX; }
                }
                public override uint RawYScale
                {
                    get { return scaleY; }
                }
                public override ushort RawRotation
                {
                    get { return rotation; }
                }

                /// <summary>
                /// After FrameIdx come a 16-bit rotation, two 32-bit scales, and the signed X and Y
                /// displacements: 16 bytes in all.
                /// </summary>
                internal FrameData1(BinaryReader reader) : base(reader)
                {
                    rotation = reader.ReadUInt16();
                    scaleX = reader.ReadUInt32();
                    scaleY = reader.ReadUInt32();
                    xdisp = reader.ReadInt16();
                    ydisp = reader.ReadInt16();
                }

                public override string ToString()
                {
                    string result = base.ToString() + "| ";
                    result += string.Format("{0:X4} {1:X8} {2:X8}", this.rotation, this.scaleX, this.scaleY);
                    result += string.Format("{0,4:G} {1,4:G}", this.xdisp, this.ydisp);
                    result += string.Format("  ({0:g} | {1:g} | {2:g})",
                        DSMath.ShortToV16(rotation), DSMath.IntToF32(scaleX), DSMath.IntToF32(scaleY));
                    return result;
                }
            }

            public class FrameData2 : FrameData
            {
                private short xdisp, ydisp;

                public override short XDisplacement
                {
                    get { return xdisp; }
                }
                public override short YDisplacement
                {
                    get { return ydisp; }
                }

                /// <summary>
                /// The word is read before the displacements but checked only afterwards, so the
                /// stream ends past all three fields either way.
                /// </summary>
                internal FrameData2(BinaryReader reader) : base(reader)
                {
                    ushort beef = reader.ReadUInt16();
                    xdisp = reader.ReadInt16();
                    ydisp = reader.ReadInt16();

                    Utils.AssertIDE(beef == 0xBEEF, "Unknown second WORD BEEF in Frame data type 2; {0:X4}", beef);
                }

                public override string ToString()
                {
                    string result = base.ToString();
                    result += string.Format("BEEF {0,4:G} {1,4:G}", xdisp, ydisp);
                    return result;
                }
            }
        }
    }
}
