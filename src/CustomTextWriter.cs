/*
 * A TextWriter that fans every call out to a fixed set of inner writers. Each override loops over
 * Writers in array order and forwards the same call with the same arguments. Formatting and line
 * endings are therefore done by each inner writer with its own FormatProvider and NewLine, not
 * this instance's. Close, Flush and Dispose are forwarded the same way. If an inner writer throws,
 * the writers after it in the array do not receive that call.
 */
using System;
using System.IO;
using System.Text;

namespace AlneDex.Database.Community.Migration.MasterMigration.Loading
{
    public class CustomTextWriter : TextWriter
    {
        /// <summary>
        /// Set only by the constructor. The array is stored by reference, not copied, so changing
        /// the caller's array later changes the targets.
        /// </summary>
        public TextWriter[] Writers { get; private set; }
        public CustomTextWriter(params TextWriter[] writers)
        {
            // An empty array is rejected here, because Encoding reads Writers[0] and would
            // otherwise fail.
            if(writers.Length < 1)
            {
                throw new Exception("Invalid TextWriter Array: Length must be greater or equal than 1");
            }
            Writers = writers;
        }
        /// <summary>
        /// Only the first writer's encoding is reported; the others still write in their own
        /// encoding.
        /// </summary>
        public override Encoding Encoding { get { return Writers[0].Encoding; } }
        public override void Close()
        {
            // This override does not call the base Close, so Dispose(true) goes to Close and then
            // to the inner writers without looping back into Dispose.
            foreach(var writer in Writers)
            {
                writer.Close();
            }
        }
        /// <summary>
        /// Dispose, as in a using block, closes the wrapped writers as Close does.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }
        public override void Flush()
        {
            // Flush reaches every inner writer, so buffered text appears in all targets, not just
            // the first.
            foreach(var writer in Writers)
            {
                writer.Flush();
            }
        }
        public override void Write(Char[] buffer)
        {
            foreach(var writer in Writers)
            {
                writer.Write(buffer);
            }
        }
        /// <summary>
        /// Index and count are passed on unchanged, so each inner writer checks the range itself.
        /// </summary>
        public override void Write(Char[] buffer, Int32 index, Int32 count)
        {
            foreach (var writer in Writers)
            {
                writer.Write(buffer, index, count);
            }
        }
        /// <summary>
        /// Unsigned overloads carry CLSCompliant(false), matching the base TextWriter members they
        /// override.
        /// </summary>
        [CLSCompliant(false)]
        public override void Write(UInt64 value)
        {
            foreach (var writer in Writers)
            {
                writer.Write(value);
            }
        }
        public override void Write(Boolean value)
        {
            foreach (var writer in Writers)
            {
                writer.Write(value);
            }
        }
        public override void Write(Char value)
        {
            foreach (var writer in Writers)
            {
                writer.Write(value);
            }
        }
        [CLSCompliant(false)]
        public override void Write(UInt32 value)
        {
            foreach (var writer in Writers)
            {
                writer.Write(value);
            }
        }
        public override void Write(Decimal value)
        {
            foreach (var writer in Writers)
            {
                writer.Write(value);
            }
        }
        /// <summary>
        /// A null string is passed on as is, and each inner writer decides what it writes for it.
        /// </summary>
        public override void Write(String value)
        {
            foreach (var writer in Writers)
            {
                writer.Write(value);
            }
        }
        public override void Write(Double value)
        {
            foreach (var writer in Writers)
            {
                writer.Write(value);
            }
        }
        public override void Write(Single value)
        {
            foreach (var writer in Writers)
            {
                writer.Write(value);
            }
        }
        public override void Write(Int32 value)
        {
            foreach (var writer in Writers)
            {
                writer.Write(value);
            }
        }
        public override void Write(Int64 value)
        {
            foreach (var writer in Writers)
            {
                writer.Write(value);
            }
        }
        public override void Write(Object value)
        {
            foreach (var writer in Writers)
            {
                writer.Write(value);
            }
        }
        /// <summary>
        /// Each inner writer formats the arguments itself, so culture-dependent values can differ
        /// between targets.
        /// </summary>
        public override void Write(String format, params Object[] arg)
        {
            foreach (var writer in Writers)
            {
                writer.Write(format, arg);
            }
        }
        public override void Write(String format, Object arg0)
        {
            foreach (var writer in Writers)
            {
                writer.Write(format, arg0);
            }
        }
        public override void Write(String format, Object arg0, Object arg1)
        {
            foreach (var writer in Writers)
            {
                writer.Write(format, arg0, arg1);
            }
        }
        public override void Write(String format, Object arg0, Object arg1, Object arg2)
        {
            foreach (var writer in Writers)
            {
                writer.Write(format, arg0, arg1, arg2);
            }
        }
        /// <summary>
        /// Each inner writer appends its own line terminator after the characters.
        /// </summary>
        public override void WriteLine(Char[] buffer)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(buffer);
            }
        }
        public override void WriteLine(Char[] buffer, Int32 index, Int32 count)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(buffer, index, count);
            }
        }
        [CLSCompliant(false)]
        public override void WriteLine(UInt64 value)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(value);
            }
        }
        public override void WriteLine(Boolean value)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(value);
            }
        }
        public override void WriteLine(Char value)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(value);
            }
        }
        [CLSCompliant(false)]
        public override void WriteLine(UInt32 value)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(value);
            }
        }
        public override void WriteLine(Decimal value)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(value);
            }
        }
        public override void WriteLine(String value)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(value);
            }
        }
        /// <summary>
        /// An empty line is written with each inner writer's own NewLine.
        /// </summary>
        public override void WriteLine()
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine();
            }
        }
        public override void WriteLine(Double value)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(value);
            }
        }
        public override void WriteLine(Single value)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(value);
            }
        }
        public override void WriteLine(Int32 value)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(value);
            }
        }
        public override void WriteLine(Int64 value)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(value);
            }
        }
        public override void WriteLine(Object value)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(value);
            }
        }
        /// <summary>
        /// The format string and argument array are forwarded unchanged to every writer, so a bad
        /// format throws at the first writer and the rest receive nothing.
        /// </summary>
        public override void WriteLine(String format, params Object[] arg)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(format, arg);
            }
        }
        public override void WriteLine(String format, Object arg0)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(format, arg0);
            }
        }
        public override void WriteLine(String format, Object arg0, Object arg1)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(format, arg0, arg1);
            }
        }
        /// <summary>
        /// The three-argument form is forwarded to the matching three-argument overload, so no
        /// argument array is built here.
        /// </summary>
        public override void WriteLine(String format, Object arg0, Object arg1, Object arg2)
        {
            foreach (var writer in Writers)
            {
                writer.WriteLine(format, arg0, arg1, arg2);
            }
        }
    }
}
