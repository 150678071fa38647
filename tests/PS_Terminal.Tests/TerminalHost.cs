/*
 * Stands in for the point-of-sale host in tests around ClassNets. The constructor sets process
 * environment variables and builds a callback that turns each native response into a Message and
 * appends it to a list under a lock, and Open registers that callback before calling
 * RegisterTerminal. Tests then call Next, Reply or Dialog to take matching messages in order, with
 * each search starting after the last message taken. Dispose closes the terminal and clears the
 * variables again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PS_Terminal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PS_Terminal.Tests
{
    public record Message(CBKMessageType Type, string Text, DialogOptionsType Options, PP_MessageStruct Reply, Thread From);

    /// <summary>
    /// Does the point-of-sale host's part: registers a callback that collects every message, and
    /// waits for the ones a test expects, each in turn.
    /// </summary>
    public sealed class TerminalHost : IDisposable
    {
        public readonly ClassNets Terminal = new ClassNets();
        private readonly List<Message> messages = new List<Message>();
        private readonly NativeResponseCallback callback;
        /// <summary>
        /// Index of the first message that Next has not yet passed; it only ever grows.
        /// </summary>
        private int seen;

        public TerminalHost(string card = null, bool offline = false, string host = null)
        {
            // Passing null removes the variable, so a default argument clears any value left by an
            // earlier host.
            Environment.SetEnvironmentVariable("BAXI_CARD", card);
            Environment.SetEnvironmentVariable("BAXI_OFFLINE", offline ? "1" : null);
            Environment.SetEnvironmentVariable("BAXI_HOST", host);
            callback = (command, responseCommand, size) =>
            {
                var cmd = Marshal.PtrToStructure<PP_ResponseCommand>(responseCommand);
                // A zero message pointer gives a default reply, with every field zero or null.
                var reply = cmd.PtrMessageStruct == IntPtr.Zero ? default : Marshal.PtrToStructure<PP_MessageStruct>(cmd.PtrMessageStruct);
                lock (messages)
                {
                    // The callback may run on threads other than the test's, so it shares this
                    // lock with Next and Log.
                    messages.Add(new Message((CBKMessageType)cmd.ResponseCommand, Marshal.PtrToStringBSTR(cmd.PtrResponseString), cmd.DialogOptions, reply, Thread.CurrentThread));
                }
                return 1;
            };
        }

        /// <summary>Opens the terminal and returns what RegisterTerminal returned.</summary>
        public int Open(string port = "COM3", int param = 9600, string settings = "")
        {
            Terminal.RegisterCommandCallBack(callback);
            return Terminal.RegisterTerminal(port, param, 0, settings);
        }

        /// <summary>Opens the terminal and waits until it reports itself open.</summary>
        public TerminalHost Opened()
        {
            Assert.Equal(1, Open());
            // The first ResponseOnCommand reply after opening must carry status 1.
            Assert.Equal(1, Reply().ResponseStatus);
            return this;
        }

        public int Pay(double amount, string reference = "R0", int isReversal = 0, string account = "0001", double vat = 0, double cashback = 0)
        {
            return Terminal.StartMakePayment(amount, vat, cashback, "NOK", 578, reference, "Kari", isReversal, account);
        }

        /// <summary>Pays and returns the approved reply.</summary>
        public PP_MessageStruct Paid(double amount, string reference = "R0", int isReversal = 0, string account = "0001", double vat = 0, double cashback = 0)
        {
            Assert.Equal(1, Pay(amount, reference, isReversal, account, vat, cashback));
            var reply = Reply();
            Assert.Equal(1, reply.ResponseStatus);
            return reply;
        }

        public PP_MessageStruct Reply()
        {
            return Next(m => m.Type == CBKMessageType.ResponseOnCommand).Reply;
        }

        /// <summary>
        /// Waits for the next message, after those already taken, that matches, and for the
        /// terminal's thread that sent it to finish handling that event.
        /// </summary>
        public Message Next(Func<Message, bool> match)
        {
            Message found = null;
            bool arrived = SpinWait.SpinUntil(() =>
            {
                lock (messages)
                {
                    int index = messages.FindIndex(seen, m => match(m));
                    if (index < 0)
                    {
                        return false;
                    }
                    found = messages[index];
                    // Messages before the match are passed over for good. With [A, B, C] and seen
                    // at 0, matching C sets seen to 3, so a later Next for A fails after 20
                    // seconds.
                    seen = index + 1;
                    return true;
                }
            }, TimeSpan.FromSeconds(20));
            Assert.True(arrived, "Awaited message did not come. Messages:\n" + Log);
            // The callback can run on the test thread itself, and joining that thread would only
            // wait out the full timeout. The Join result is ignored, so a sender still running
            // after 20 seconds does not fail the test.
            if (found.From != Thread.CurrentThread)
            {
                found.From.Join(TimeSpan.FromSeconds(20));
            }
            return found;
        }

        public Message Dialog(DialogOptionsType options)
        {
            return Next(m => m.Options == options);
        }

        public Message Next(string text)
        {
            return Next(m => m.Text.Contains(text));
        }

        public string Log
        {
            get
            {
                lock (messages)
                {
                    return string.Join("\n", messages.Select(m => m.Type + ": " + m.Text));
                }
            }
        }

        public void Dispose()
        {
            Terminal.CloseTerminal();
            // Clears the same three variables the constructor set, so later tests that build no
            // host do not inherit them.
            Environment.SetEnvironmentVariable("BAXI_CARD", null);
            Environment.SetEnvironmentVariable("BAXI_OFFLINE", null);
            Environment.SetEnvironmentVariable("BAXI_HOST", null);
        }
    }
}
