/*
 * Gives the CIL opcode sequence that turns a value of one primitive numeric type on the evaluation
 * stack into another. A static table, keyed first by target type and then by source type, holds a
 * Conversion for each allowed pair. MapConversion looks the pair up, returning an empty sequence
 * for identical types and throwing for any pair the table lacks. Small integer types already share
 * the stack's 32-bit slot, so many pairs need no opcode, while widening to 64-bit or floating
 * point does.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil.Cil;

namespace AssemblyUpdater.Steps
{
    internal class IntegralTypeConversions
    {
        /// <summary>
        /// Wraps an ordered opcode list. The two implicit operators let table entries be written
        /// either as one opcode or as an opcode array.
        /// </summary>
        internal class Conversion
        {
            public Conversion(params OpCode[] opcodes)
            {
                OpCodes = opcodes;
            }

            public static implicit operator Conversion(OpCode opcode)
            {
                return new Conversion(opcode);
            }

            public static implicit operator Conversion(OpCode[] opcodes)
            {
                return new Conversion(opcodes);
            }

            /// <summary>
            /// Kept in the order given, which matters for the two-step entries such as
            /// unsigned-to-floating-point.
            /// </summary>
            public IEnumerable<OpCode> OpCodes { get; private set; } 

            /// <summary>
            /// One shared instance with no opcodes, used for table pairs that need nothing and for
            /// identical types.
            /// </summary>
            public static Conversion NotRequired = new Conversion(new OpCode[]{});
        }

        /// <summary>
        /// The outer key is the destination type and the inner key the source, so
        /// conversions[typeof(Int64)][typeof(Int32)] is Conv_I8. Signed sources into Int64 use
        /// Conv_I8 to sign-extend and unsigned ones use Conv_U8 to zero-extend, so a UInt32 of
        /// 4294967295 stays 4294967295 instead of becoming -1. Byte into SByte uses Conv_I1,
        /// turning 200 into -56. Pairs absent here, including any 64-bit integer source into
        /// another integer type, make MapConversion throw.
        /// </summary>
        private static IDictionary<Type, IDictionary<Type, Conversion>> conversions =
            new Dictionary<Type, IDictionary<Type, Conversion>>
            {
                {
                    typeof(SByte),
                    new Dictionary<Type, Conversion>
                    {
                        { typeof(Byte), OpCodes.Conv_I1 },
                    }
                },
                {
                    typeof(Int16),
                    new Dictionary<Type, Conversion>
                    {
                        { typeof(SByte), Conversion.NotRequired  /* no conversion required */},
                        { typeof(Byte), Conversion.NotRequired },
                    }
                },
                {
                    typeof(Int32),
                    new Dictionary<Type, Conversion>
                    {
                        { typeof(SByte), Conversion.NotRequired  /* no conversion required */},
                        { typeof(Int16), Conversion.NotRequired },
                        { typeof(Byte), Conversion.NotRequired },
                        { typeof(UInt16), Conversion.NotRequired },
                    }
                },
                {
                    typeof(Int64),
                    new Dictionary<Type, Conversion>
                    {
                        { typeof(SByte), OpCodes.Conv_I8  },
                        { typeof(Int16), OpCodes.Conv_I8  },
                        { typeof(Int32), OpCodes.Conv_I8  },
                        { typeof(Byte), OpCodes.Conv_U8 },
                        { typeof(UInt16), OpCodes.Conv_U8 },
                        { typeof(UInt32), OpCodes.Conv_U8 },
                    }
                },
                {
                    typeof(Single),
                    new Dictionary<Type, Conversion>
                    {
                        { typeof(SByte), OpCodes.Conv_R4  },
                        { typeof(Int16), OpCodes.Conv_R4  },
                        { typeof(Int32), OpCodes.Conv_R4  },
                        { typeof(Int64), OpCodes.Conv_R4  },
                        { typeof(Byte), OpCodes.Conv_R4 },
                        { typeof(UInt16), OpCodes.Conv_R4 },
                        {
                            typeof(UInt32),
                            new[]
                            {
                                // limitation of CIL, treat as unsigned before treating as floating point https://msdn.microsoft.com/en-us/library/system.reflection.emit.opcodes.conv_r_un(v=vs.110).aspx
                                OpCodes.Conv_R_Un,
                                OpCodes.Conv_R4
                            }
                        },
                        {
                            typeof(UInt64),
                            new[]{
                                // limitation of CIL, treat as unsigned before treating as floating point https://msdn.microsoft.com/en-us/library/system.reflection.emit.opcodes.conv_r_un(v=vs.110).aspx
                                OpCodes.Conv_R_Un,
                                OpCodes.Conv_R4
                            }
                        },
                    }
                },
                {
                    typeof(Double),
                    new Dictionary<Type, Conversion>
                    {
                        { typeof(SByte), OpCodes.Conv_R8  },
                        { typeof(Int16), OpCodes.Conv_R8  },
                        { typeof(Int32), OpCodes.Conv_R8  },
                        { typeof(Int64), OpCodes.Conv_R8  },
                        { typeof(Byte), OpCodes.Conv_R8 },
                        { typeof(UInt16), OpCodes.Conv_R8 },
                        {
                            typeof(UInt32),
                            new[]
                            {
                                // limitation of CIL, treat as unsigned before treating as floating point https://msdn.microsoft.com/en-us/library/system.reflection.emit.opcodes.conv_r_un(v=vs.110).aspx
                                OpCodes.Conv_R_Un,
                                OpCodes.Conv_R8
                            }
                        },
                        {
                            typeof(UInt64),
                            new[]
                            {
                                // limitation of CIL, treat as unsigned before treating as floating point https://msdn.microsoft.com/en-us/library/system.reflection.emit.opcodes.conv_r_un(v=vs.110).aspx
                                OpCodes.Conv_R_Un,
                                OpCodes.Conv_R8
                            }
                        },
                    }
                },
                {
                    typeof(Byte),
                    new Dictionary<Type, Conversion>
                    {
                        { typeof(SByte), OpCodes.Conv_U1 },
                    }
                },
                {
                    typeof(UInt16),
                    new Dictionary<Type, Conversion>
                    {
                        { typeof(SByte), OpCodes.Conv_U2 },
                        { typeof(Byte), Conversion.NotRequired /* no conversion required */},
                    }
                },
                {
                    typeof(UInt32),
                    new Dictionary<Type, Conversion>
                    {
                        { typeof(SByte), Conversion.NotRequired  /* no conversion required */},
                        { typeof(Int16), Conversion.NotRequired  /* no conversion required */},
                        { typeof(Byte), Conversion.NotRequired },
                        { typeof(UInt16), Conversion.NotRequired },
                    }
                },
                {
                    typeof(UInt64),
                    new Dictionary<Type, Conversion>
                    {
                        { typeof(SByte), OpCodes.Conv_I8 },
                        { typeof(Int16), OpCodes.Conv_I8 },
                        { typeof(Int32), OpCodes.Conv_I8 },
                        { typeof(Byte), OpCodes.Conv_U8 },
                        { typeof(UInt16), OpCodes.Conv_U8 },
                        { typeof(UInt32), OpCodes.Conv_U8 },
                    }
                },
            };

        /// <summary>
        /// Returns the opcodes of conversions[to][from] in order. A UInt32 source into Single gives
        /// Conv_R_Un then Conv_R4, so 4294967295 becomes about 4.29e9 rather than the -1.0 that
        /// Conv_R4 alone would give by reading the bits as signed.
        /// </summary>
        public static IEnumerable<OpCode> MapConversion(Type from, Type to)
        {
            // Identical types return early, so they need no table entry; Int32 to Int32, for
            // instance, has none.
            if (from == to)
            {
                return Conversion.NotRequired.OpCodes; // assume no conversion required
            }
            // The outer key is checked first so the indexer never throws KeyNotFoundException. A
            // missing outer or inner key gives the same exception, naming both types.
            if (!conversions.ContainsKey(to) || !conversions[to].ContainsKey(from))
            {
                throw new InvalidOperationException(string.Format("No valid conversion available from type {0} to {1}", from.Name, to.Name));
            }
            
            return conversions[to][from].OpCodes;
        }
    }
}
