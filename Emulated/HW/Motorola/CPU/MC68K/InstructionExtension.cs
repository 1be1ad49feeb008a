/*
 * Splits one 68K index extension word into fields. These are the index register and its size, the
 * scale, and the brief format's 8-bit displacement. When bit 8 selects the full format, they also
 * include the suppress bits, the index selection and the sizes of the base and outer
 * displacements. ReadAdressingModeData builds it from the word after the opcode. It then fills
 * BaseValue and OuterValue from memory only when HasBaseExtenstion or HasOuterExtenstion is set.
 */
namespace Emulated.HW.Motorola.CPU.MC68K
{
    public class InstructionExtension
    {

        public ushort Value { get; internal set; }
        /// <summary>
        /// In the brief format this is the signed displacement. In the full format the same low
        /// byte holds the bits decoded below.
        /// </summary>
        public byte Displacement { get; internal set; }
        public bool IsFullExtension { get; internal set; }
        public byte Register { get; internal set; }
        public OperationSize OpSize { get; internal set; }
        public OperationSize BaseSize { get; internal set; } = OperationSize.Word;
        public OperationSize OuterSize { get; internal set; } = OperationSize.Word;
        public AdressingMode AdressingMode { get; internal set; }
        /// <summary>
        /// Prints Dn when the mode casts to 0 and An otherwise, then ".l" or ".w" for the index
        /// size. For example, 0x9800 gives "A1.l".
        /// </summary>
        public string AddressingModeAsText
        {
            get
            {
                string result = "";
                if ((byte)AdressingMode == 0)
                {
                    result = $"D{Register}";
                }
                else
                {
                    result = $"A{Register}";
                }
                if (OpSize == OperationSize.Long)
                {
                    result += ".l";
                }
                else
                {
                    result += ".w";
                }
                return result;
            }
        }

        public bool HasRegisterValue { get; internal set; }
        public bool HasIndexValue { get; internal set; }
        public bool IsEffectiveZero { get; internal set; }
        public byte Scale { get; internal set; }
       
        public bool PreIndex { get; internal set; }
        public bool PostIndex { get; internal set; }
        public bool HasBaseExtenstion { get; internal set; }
        public ulong BaseValue { get; internal set; }
       
        public bool HasOuterExtenstion { get; internal set; }
        public ulong OuterValue { get;internal set; }

        public InstructionExtension(ushort ext)
        {
            Value = ext;
            
            
            Displacement = (byte)(ext & 0xff);
            // Bits 14..12 are the index register number; for example, 0x9800 gives 1.
            Register =(byte)((ext >> 12) & 0b111);
            IsFullExtension = ((ext & 256) != 0);
            // Bit 7 suppresses the base register and bit 6 suppresses the index.
            HasRegisterValue = ((ext&128) == 0 );
            HasIndexValue = ((ext & 64) == 0);
            // Preindex if bit 2 is set (result of 1..3)
            // Postindex cannot be if bit 2 is set (result of 4..7)
            PreIndex = ((ext & 0b0111) > 0 && (ext & 0b0111) < 4);
            // A value of exactly 4 sets neither PreIndex nor PostIndex. Values 5..7 set PostIndex.
            PostIndex = ((ext & 0b0111) > 4);
            // Bits 10..9 give a shift of 0 to 3, printed as a factor of 1, 2, 4 or 8.
            Scale = (byte)((ext >> 9) & 0b11);

            OpSize = OperationSize.Word;
            if ((ext & 2048) != 0 )
            {
                OpSize = OperationSize.Long;
            }

            // Bit 15 picks an address register rather than a data register for the index.
            AdressingMode = AdressingMode.DataRegisterDirect;
            if ((ext & 32768) != 0)
            {
                AdressingMode = AdressingMode.AddressRegisterDirect;
            }


            // Matches low bytes with bits 7 and 6 set and bit 5 clear, where either bit 2 is set
            // or bit 1 is clear. Such words get no base or outer flags, so no further words are
            // read for them.
            if ((Displacement & 0xE4) == 0xC4 || (Displacement & 0xE2) == 0xC0)
            {
                IsEffectiveZero = true;
            }


            if (IsFullExtension && !IsEffectiveZero)
            {
                // Bits 5..4 of 2 or 3 mean a base displacement word or long follows. For example,
                // 0x20 gives a word and 0x30 a long.
                HasBaseExtenstion = ((Displacement & 0x30) > 0x10);
                
                if ( (Displacement & 0x30) == 0x30)
                {
                    BaseSize = OperationSize.Long;
                }

                // oD = 1 od = 2, preindex
                // od = 3, postindex
                // 4..7 postindex
               
                HasOuterExtenstion = (Displacement & 0x03) > 0x01 && (Displacement & 0x47) < 0x44;
                // The outer flag above needs bits 1..0 of 2 or 3, and rules out low bytes with
                // both bit 6 and bit 2 set. For example, 0x32 gives a long base and a word outer
                // displacement.
                if (HasOuterExtenstion)
                {
                   
                    // Bits 1..0 equal to 3 make the outer displacement a long. A value of 2 keeps
                    // the default Word.
                    if ((Displacement & 0x03) == 3)
                    {
                        OuterSize = OperationSize.Long;
                    }
                   
                }
            } 

        } 
    }
}
