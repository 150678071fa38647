// Example host: does the point-of-sale host's part for PS_Terminal.ClassNets. It reads one call a
// line, the name of an IClassPPTerminal method and its arguments separated by spaces ("" for an
// empty string, quotes around one with spaces, enums by name), calls it and prints what it returns.
// The callback prints every message the terminal sends.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using PS_Terminal;

var terminal = new ClassNets();
NativeResponseCallback callback = (command, responseCommand, size) =>
{
    var cmd = Marshal.PtrToStructure<PP_ResponseCommand>(responseCommand);
    Console.WriteLine($"[{(CBKMessageType)cmd.ResponseCommand}] {Marshal.PtrToStringBSTR(cmd.PtrResponseString)}");
    if (cmd.SizeDialogOptionsParameter > 0)
    {
        Console.WriteLine($"  dialog {cmd.DialogOptions}: {Marshal.PtrToStringBSTR(cmd.PtrDialogOptionsParameterString)}");
    }
    if (cmd.PtrMessageStruct != IntPtr.Zero)
    {
        var msg = Marshal.PtrToStructure<PP_MessageStruct>(cmd.PtrMessageStruct);
        Console.WriteLine($"  status {msg.ResponseStatus}, message \"{msg.ResponseMessage}\", amount {msg.ResponseAmount.ToString("0.00", CultureInfo.InvariantCulture)}, reference {msg.ResponseReference}, card {msg.ResponseCardType}, AID {msg.ResponseAID}, confirm signature {msg.ResponseConfirmSignature}");
        Console.WriteLine($"  customer receipt:\n{msg.ResponseCustReceiptTxt}  store receipt:\n{msg.ResponseStoreReceiptTxt}");
    }
    return 1;
};

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
    if (words.Length == 0)
    {
        continue;
    }
    try
    {
        if (words[0] == nameof(IClassPPTerminal.RegisterTerminal))
        {
            terminal.RegisterCommandCallBack(callback);
        }
        var method = typeof(IClassPPTerminal).GetMethod(words[0]) ?? throw new ArgumentException("no method " + words[0]);
        object[] arguments = method.GetParameters().Select((p, i) =>
            p.ParameterType == typeof(NativeResponseCallback) ? callback
            : p.ParameterType.IsEnum ? Enum.Parse(p.ParameterType, words[i + 1])
            : Convert.ChangeType(words[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        Console.WriteLine($"{words[0]} returned {method.Invoke(terminal, arguments)}");
    }
    catch (Exception e)
    {
        Console.WriteLine($"{words[0]} failed: {(e.InnerException ?? e).Message}");
    }
}
terminal.CloseTerminal();
