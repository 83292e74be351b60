/*
 * Drives the service end to end over its pipes. A test starts a cbListener thread on the slave
 * pipe and sends requests with cbSender through Program.Request, which reads the reply on the
 * master pipe as one line of command and parameters. The helpers split that line and check it. The
 * listener tests end by sending IPC_CLOSE and joining the thread. Event log entries go to files
 * under a fresh temp folder, so a test can look for a logged error.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using Brilara.Common;
using Brilara.Gravity;
using Xunit;
using Requester;

// one class, so that no two tests use the service's pipes at once
public class ServiceTests
{
    private static readonly string temp = Path.Combine(Path.GetTempPath(), "cbVSCTests" + Guid.NewGuid());

    static ServiceTests()
    {
        // This is set in the static constructor so it is in place before any test makes the
        // service write to the event log. Mono's local event log then keeps the entries as files
        // under this folder.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + temp);
    }

    /// <summary>
    /// Subclass that lets a test call OnStart and OnStop directly.
    /// </summary>
    private class service : mainService
    {
        public void StartService() { OnStart(null); }
        public void StopService() { OnStop(); }
    }

    private static Thread listen()
    {
        Thread t = new Thread(new cbListener(Program.SlavePipeName).ExecuteThread);
        t.Start();
        return t;
    }

    private static void close(Thread listener)
    {
        new cbSender(Program.SlavePipeName).SendMessage("IPC_CLOSE", "");
        // The test fails if the listener thread has not ended within five seconds of IPC_CLOSE.
        Assert.True(listener.Join(5000));
    }

    private static string request(string cmd, string parameters)
    {
        return Program.Request(() => new cbSender(Program.SlavePipeName).SendMessage(cmd, parameters), 10000);
    }

    private static string reply(string line, string cmd)
    {
        Assert.StartsWith(cmd + " ", line);
        return line.Substring(cmd.Length + 1);
    }

    private static string[] created(string line)
    {
        CobStringList l = new CobStringList();
        l.CommaText = reply(line, "IPC_CREATEDOK");
        return l.ToArray();
    }

    private static string setId(string line)
    {
        // The first item of an IPC_CREATEDOK reply is SnapshotGUID= followed by the set id.
        // Calling this also asserts that the create succeeded.
        return created(line)[0].Substring("SnapshotGUID=".Length);
    }

    private static bool loggedError(string message)
    {
        // Error entries are the ones marked EntryType: 1, the value of EventLogEntryType.Error.
        return Directory.GetFiles(Path.Combine(temp, "Brilara Backup Gravity VSC Requester"))
            .Select(File.ReadAllText).Any(e => e.Contains("EntryType: 1") && e.Contains(message));
    }

    private static string folder()
    {
        return Directory.CreateDirectory(Path.Combine(temp, Guid.NewGuid().ToString())).FullName;
    }

    [Fact]
    public void CreateThenDeleteAnswersOk()
    {
        Thread t = listen();
        string a = folder(), b = folder();

        string[] set = created(request("IPC_CREATE", a + "," + b));
        Assert.Equal(3, set.Length);
        Assert.Matches("^SnapshotGUID=[0-9a-f-]{36}$", set[0]);
        // Each folder sent comes back in order as folder=device name.
        Assert.Matches("^" + a + @"=\\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy\d+$", set[1]);
        Assert.Matches("^" + b + @"=\\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy\d+$", set[2]);
        Assert.NotEqual(set[1].Split('=')[1], set[2].Split('=')[1]);

        Assert.Equal("IPC_DELETEDOK", request("IPC_DELETE", set[0].Split('=')[1]));
        close(t);
    }

    [Fact]
    public void FailuresAnswerVscErrorAndAreLogged()
    {
        Thread t = listen();
        string missing = Path.Combine(folder(), "missing");

        string error = reply(request("IPC_CREATE", missing), "IPC_VSCERROR");
        Assert.Contains(missing, error);
        Assert.True(loggedError(error));

        // A good create still succeeds after a failed one. Deleting an id other than the held set
        // then fails, and the error names that id.
        setId(request("IPC_CREATE", folder()));
        string other = Guid.NewGuid().ToString();
        error = reply(request("IPC_DELETE", other), "IPC_VSCERROR");
        Assert.Contains(other, error);
        Assert.True(loggedError(error));
        close(t);
    }

    [Fact]
    public void SecondCreatePurgesTheHeldSet()
    {
        Thread t = listen();
        string first = setId(request("IPC_CREATE", folder()));
        string second = setId(request("IPC_CREATE", folder()));

        Assert.NotEqual(first, second);
        // The second create, made while the first set is still held, logs this error and purges
        // that set, so the second set can still be deleted.
        Assert.True(loggedError("Protocol inconsistency. Purging the current snapshot set"));
        Assert.Equal("IPC_DELETEDOK", request("IPC_DELETE", second));
        close(t);
    }

    [Fact]
    public void MalformedRequestsGetNoReply()
    {
        Thread t = listen();
        // The requests in turn have the wrong leading number, a third outer item, a third inner
        // item, an unknown command and an empty parameter list.
        string[] malformed =
        {
            "27,\"IPC_CREATE,/tmp\"",
            "26,\"IPC_CREATE,/tmp\",x",
            "26,\"IPC_CREATE,/tmp,/\"",
            "26,\"IPC_CREATED,/tmp\"",
            "26,\"IPC_CREATE,\"",
        };
        foreach (string m in malformed)
            Assert.Equal("no reply", Program.Request(() => sendRaw(m), 1000));

        // A valid create afterwards shows the listener is still serving after the malformed
        // requests.
        setId(request("IPC_CREATE", folder()));
        close(t);
    }

    private static void sendRaw(string text)
    {
        // Writes the text as given, without the nesting cbSender adds, in the same UTF-16 encoding
        // the reply reader uses.
        using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", Program.SlavePipeName, PipeAccessRights.Write,
            PipeOptions.None, TokenImpersonationLevel.None, HandleInheritability.None))
        {
            pipe.Connect(5000);
            using (StreamWriter sw = new StreamWriter(pipe, System.Text.Encoding.Unicode))
                sw.Write(text);
        }
    }

    [Fact]
    public void CloseEndsTheListenerThread()
    {
        close(listen());
    }

    [Fact]
    public void ServiceStartServesAndStopJoinsTheListener()
    {
        service s = new service();
        s.StartService();
        setId(request("IPC_CREATE", folder()));
        // a stop before the listener waits again finds no pipe and waits out cbSender's timeout
        Thread.Sleep(500);
        Thread stop = new Thread(s.StopService);
        stop.Start();
        Assert.True(stop.Join(10000));
        // The listener thread is read from the non-public listenerThread field by reflection, to
        // check that stopping the service ended it.
        Thread listener = (Thread)typeof(mainService).GetField("listenerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s);
        Assert.False(listener.IsAlive);
    }
}
