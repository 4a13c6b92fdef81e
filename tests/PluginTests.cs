/*
 * Tests the socket plug-in end to end: JSON messages go over a WebSocket to localhost:23122, and
 * the registry's document retriever and status provider are then asked about the process named in
 * them. All tests share one static registry. Each test uses process names that no other test
 * sends.
 */
using System.Reflection;
using System.Threading;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using Plugins.Socket.Example;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

public class PluginTests
{
    private static readonly ServiceRegistry Registry = new();

    static PluginTests()
    {
        ThreadPool.SetMinThreads(16, 16); // the library blocks pool threads while connections close
        // Done once in the static constructor, so every test talks to the same plug-in instance.
        new PluginRegistrator(Registry);
    }

    private static void Send(string json)
    {
        using var socket = new WebSocket("ws://localhost:23122/");
        socket.Connect();
        Thread.Sleep(100); // the library loses a message that comes before its open handler ends
        socket.Send(json);
        // Gives the server time to handle the message before the test reads from the registry.
        Thread.Sleep(200);
    }

    private static DocumentInfo Document(string processName, int? processId = null) =>
        Registry.Get<IDocumentRetreiver>().GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId });

    private static ApplicationStatus? Status(string processName) =>
        Registry.Get<IApplicationStatusProvider>().GetApplicationStatus(new ActiveProcess { Name = processName }, 0);

    [Fact]
    public void Registers_and_listens_again_after_the_server_stops()
    {
        const BindingFlags field = BindingFlags.Instance | BindingFlags.NonPublic;
        // Reaches the private server through the retriever's _documentSocketServer field and stops
        // its WebSocketServer. The test then waits 2.5 s, longer than the 2-second timer that
        // starts listening again.
        var server = typeof(SocketDocumentRetreiver).GetField("_documentSocketServer", field).GetValue(Registry.Get<IDocumentRetreiver>());
        ((WebSocketServer)typeof(DocumentSocketServer).GetField("_webSocketServer", field).GetValue(server)).Stop();
        Thread.Sleep(2500);
        Send("{'processName':'restarted','document':'https://example.org/'}");
        Assert.Equal("example.org", Document("restarted").WindowTitle);
    }

    [Fact]
    public void Tells_the_document_of_a_received_tab_by_lower_case_process_name()
    {
        Send("{'processName':'Opera','url':'https://example.org/a','document':'https://example.org/a','documentType':'firefox'}");
        var document = Document("opera");
        Assert.Equal(("example.org", "https://example.org/a", "firefox", "https://example.org/a"),
            (document.WindowTitle, document.DocumentName, document.DocumentPath, document.Url));
        // A process that no message named has no document.
        Assert.Null(Document("silent"));
    }

    [Fact]
    public void Tells_private_browsing_of_the_last_message()
    {
        Send("{'processName':'incognito','isPrivate':true}");
        Assert.Equal(ApplicationStatus.Private, Status("incognito"));
        // A process that was never reported gives Public, not null.
        Assert.Equal(ApplicationStatus.Public, Status("silent"));
    }

    [Fact]
    public void Document_rules()
    {
        Send("{'processName':'titled','title':'Notes'}");
        // With only a title, DocumentName is the title and DocumentPath is firefox.
        Assert.Equal(("Notes", "firefox"), (Document("titled").DocumentName, Document("titled").DocumentPath));
        Send("{'processName':'local','document':'not a url','documentType':'firefox'}");
        Assert.Null(Document("local"));
        Send("{'processName':'firefox','document':'https://mapped.example/'}");
        // A message from firefox is expected to answer a lookup for msedge.
        Assert.Equal("mapped.example", Document("msedge").WindowTitle);
        Send("{'processName':'tabs','processId':4242,'document':'https://by-id.example/'}");
        Send("{'processName':'tabs','document':'https://by-name.example/'}");
        // The message with processId 4242 answers a lookup by that id, and a lookup with id 1 gets
        // the message that was sent without an id.
        Assert.Equal("by-id.example", Document("tabs", 4242).WindowTitle);
        Assert.Equal("by-name.example", Document("tabs", 1).WindowTitle);
    }
}
