/*
 * Holds the input level and output level of one signal line as separate booleans, both low at
 * creation, plus a stored callback. Each setter and test acts on one side only.
 */
namespace Emulated.HW.MOS.CIAv3
{
    internal class Line
    {
        bool input_val;
        bool output_val;
        System.Action? onValueHight;


        internal void SetOutputHigh()
        {
            this.output_val = true;
        }

        internal void SetOutputLow()
        {
            this.output_val = false;
        }

        internal bool IsOutputHigh()
        {
            return output_val;
        }

        internal bool IsOutputLow()
        {
            return !output_val;
        }

        internal void SetInputHigh()
        {
            this.input_val = true;
        }

        internal void SetInputLow()
        {
            this.input_val = false;
        }

        internal bool IsInputHigh()
        {
            return this.input_val;
        }

        internal bool IsInputLow()
        {
            return !this.input_val;
        }

        /// <summary>
        /// Flips only the input level; the output level is unchanged.
        /// </summary>
        internal void InvertInput()
        {
            input_val = !input_val;
        }

        internal void SetOnFire(System.Action refAction)
        {
            onValueHight = refAction;
        }
    }
}
