/*
 * Integration tests drive the email back end end to end: the constructor starts a GraphStub server
 * on loopback, then builds the back end in memory with its GraphUrl setting pointed there. Every
 * call goes through Post, which wraps data in the keyed envelope and posts it to
 * api/Email/{operation}. Send, Messages and Folder build on Post for common requests. xUnit makes
 * a new class instance per test, so each test starts with its own server and mailboxes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace ALVOVIA.EmailCore.Tests;

public class EmailTests
{
    /// <summary>
    /// Send addresses each mail to whichever of these two is not the sender.
    /// </summary>
    const string Alice = "alice@example.com", Bob = "bob@example.com";
    readonly HttpClient client;

    // Each test gets a fresh Graph stand-in on a free loopback port and the back end pointed at it.
    public EmailTests()
    {
        // Port 0 lets the OS pick a free port; the stub is started before its Urls are read, so
        // the address passed on below is the bound one.
        var stub = GraphStub.GraphStub.Create(new[] { "--urls", "http://127.0.0.1:0" });
        stub.StartAsync().Wait();
        // UseSetting overrides the back end's GraphUrl configuration, so its Graph calls reach the
        // stub's /v1.0 root.
        client = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("GraphUrl", stub.Urls.First() + "/v1.0")).CreateClient();
    }

    // The result, or the whole output when there is none (as on a failure).
    async Task<JsonNode> Post(string operation, object data)
    {
        // Every request carries the same ALVOVIAKey and puts the operation's fields under Data.
        var output = await (await client.PostAsJsonAsync("api/Email/" + operation, new { ALVOVIAKey = "sample", Data = data })).Content.ReadFromJsonAsync<JsonNode>();
        // Falling back to the whole output lets tests read errorMsg when no result is returned.
        return output["result"] ?? output;
    }

    /// <summary>
    /// A null sender counts as not Bob, so the mail goes to Bob, e.g. Send(Alice) and Send(null)
    /// both reach Bob.
    /// </summary>
    Task<JsonNode> Send(string from, string extendedProperty = null) =>
        Post("SendMail", new { FromEmailID = from, Subject = "Report", ToEmailIDs = new[] { from == Bob ? Alice : Bob }, ExtendedProperty = extendedProperty });

    /// <summary>
    /// Each call also asserts the page's morePages flag, which defaults to an expected false.
    /// </summary>
    async Task<JsonArray> Messages(string emailId, string folder, JsonObject search = null, int pageSize = 0, int skip = 0, bool more = false)
    {
        var page = await Post("GetMessages", new { EmailID = emailId, FolderId = folder, Search = search, PageSize = pageSize, SkipCount = skip });
        Assert.Equal(more, (bool)page["morePages"]);
        return page["messages"].AsArray();
    }

    /// <summary>
    /// Only the top-level list is searched, so child folders are never found here; no match yields
    /// null.
    /// </summary>
    async Task<JsonNode> Folder(string name) => (await Post("GetFolders", new { EmailID = Alice })).AsArray().SingleOrDefault(f => (string)f["displayName"] == name);

    [Fact]
    public async Task Folder_jobs_change_the_tree_and_errors_are_reported()
    {
        await Post("CreateFolder", new { EmailID = Alice, DisplayName = "Work" });
        var id = (string)(await Folder("Work"))["id"];
        await Post("CreateFolder", new { EmailID = Alice, DisplayName = "Child", ParentFolderID = id });
        await Post("CreateFolder", new { EmailID = Alice, DisplayName = "Hidden", ParentFolderID = id, IsHidden = true });
        // Exactly one child is listed although two were created, so the hidden folder must not
        // appear in childFolders.
        Assert.Equal("Child", (string)(await Folder("Work"))["childFolders"].AsArray().Single()["displayName"]);
        await Post("EditFolderName", new { EmailID = Alice, FolderID = id, DisplayName = "Jobs" });
        Assert.NotNull(await Folder("Jobs"));
        await Post("DeleteFolder", new { EmailID = Alice, FolderID = id });
        Assert.Null(await Folder("Jobs"));
        // Posted directly rather than through Post, because only the status code is checked when
        // DisplayName is missing.
        Assert.Equal(400, (int)(await client.PostAsJsonAsync("api/Email/CreateFolder", new { ALVOVIAKey = "sample", Data = new { EmailID = Alice } })).StatusCode);
        // The unknown mailbox's error text reaches the caller in errorMsg.
        Assert.Equal("The resource 'x@example.com' was not found.", (string)(await Post("GetFolders", new { EmailID = "x@example.com" }))["errorMsg"]);
    }

    [Fact]
    public async Task Mail_is_sent_read_replied_to_drafted_and_kept_in_Sent_Items()
    {
        // No FromEmailID is given; the reply below lands in Alice's inbox, so this mail is sent as
        // Alice.
        await Post("SendMail", new { Subject = "Plan", Body = "<b>Hi</b>", ToEmailIDs = new[] { Bob }, Categories = new[] { "Work" }, ExtendedProperty = "x", Attachments = new[] { new { FileName = "a.txt", Data = new byte[] { 1, 2 } } } });
        var message = await Post("GetMessage", new { EmailID = Bob, Id = (string)(await Messages(Bob, "inbox")).Single()["id"] });
        Assert.Equal((true, "Work", "x"), ((bool)message["isHtml"], (string)message["categories"][0], (string)message["extendedProperty"]));
        var attachment = await Post("GetAttachment", new { EmailID = Bob, MessageId = (string)message["id"], Id = (string)message["attachments"][0]["id"] });
        // The attachment bytes {1, 2} come back base64 encoded as "AQI=".
        Assert.Equal(("a.txt", "AQI="), ((string)attachment["name"], (string)attachment["contentBytes"]));
        Assert.Equal(1, (int)(await Post("GetFolders", new { EmailID = Bob }))[0]["unreadItemCount"]);
        // MessageType 1 with RelativeId answers that message; the reply gets the "RE: " subject
        // prefix and keeps the conversation id.
        await Post("SendMail", new { FromEmailID = Bob, MessageType = 1, RelativeId = (string)message["id"], Body = "Yes" });
        var reply = (await Messages(Alice, "inbox")).Single();
        Assert.Equal(("RE: Plan", (string)message["conversationId"]), ((string)reply["subject"], (string)reply["conversationId"]));
        var id = (string)await Post("CreateDraft", new { Body = "Draft", ToEmailIDs = new[] { Bob } });
        // Sending a draft by Id alone returns the same id.
        Assert.Equal(id, (string)await Post("SendMail", new { Id = id }));
        Assert.Equal(2, (await Messages(Bob, "inbox")).Count);
        // Bob's account entry keeps his new mail, not his reply, out of Sent Items.
        await Send(Bob);
        // Alice's two sent items are "Plan" and the draft.
        Assert.Equal((2, 1), ((await Messages(Alice, "sentitems")).Count, (await Messages(Bob, "sentitems")).Count));
    }

    [Fact]
    public async Task GetMessages_filters_by_text_extended_property_and_date_and_pages()
    {
        // Both mails go to Bob; only the first carries an extended property.
        await Send(Alice, "tag-1");
        await Send(Alice);
        // Each case sets one search member and the number of Bob's messages expected to match;
        // e.g. Subject "Report" with Type 0 matches both, with Type 1 neither.
        var cases = new (string Member, object Condition, int Count)[]
        {
            ("Subject", new { SearchValue = "Report", Type = 0 }, 2), ("Subject", new { SearchValue = "Report", Type = 1 }, 0), ("Subject", new { SearchValue = "x", Type = 4 }, 0),
            ("To", new { SearchValue = Alice, Type = 0 }, 0), ("ExtendedProperty", new { SearchValue = "-1", Type = 3 }, 1), ("IsRead", new { SearchValue = false }, 2),
            ("ReceivedDateTime", new { From = new { Date = DateTime.UtcNow, Type = 0 } }, 2), ("ReceivedDateTime", new { From = new { Date = DateTime.UtcNow, Type = 3 } }, 0),
            ("SentDate", new { To = new { Date = DateTime.UtcNow.AddMinutes(-5), Type = 3, IncludeTime = true } }, 2)
        };
        foreach (var (member, condition, count) in cases)
            Assert.Equal(count, (await Messages(Bob, "", new JsonObject { [member] = JsonSerializer.SerializeToNode(condition) })).Count);
        // With a page size of 1, skipping none leaves more pages and skipping one returns the last
        // message.
        Assert.Single(await Messages(Bob, "inbox", null, 1, 0, true));
        Assert.Single(await Messages(Bob, "inbox", null, 1, 1));
    }

    [Fact]
    public async Task Directory_and_category_jobs()
    {
        Assert.Contains(Bob, (await Post("GetUsers", null)).AsArray().Select(u => (string)u["emailID"]));
        // The partial text "car" matches exactly one of Alice's contacts.
        Assert.Equal("Carol Cook", (string)(await Post("GetContacts", new { EmailID = Alice, Text = "car" })).AsArray().Single()["displayName"]);
        await Post("CreateCategory", new { EmailID = Bob, DisplayName = "Red", Color = 3 });
        Assert.Equal(3, (int)(await Post("GetCategories", new { EmailID = Bob }))[0]["color"]);
    }

    [Fact]
    public async Task MessageSubsription_needs_the_handshake_then_notifies_new_mail()
    {
        // Completes with the first notification body received.
        var notified = new TaskCompletionSource<JsonNode>();
        var listener = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
        // A request with validationToken is the subscription handshake and gets the token echoed
        // back as text; any other request is a notification.
        listener.MapPost("/hook", async (HttpContext c) => c.Request.Query.ContainsKey("validationToken")
            ? Results.Text(c.Request.Query["validationToken"])
            : Results.Ok(notified.TrySetResult(await c.Request.ReadFromJsonAsync<JsonNode>())));
        await listener.StartAsync();
        // UniqueID is expected back as each notification's clientState.
        await Post("MessageSubsription", new { EmailID = Alice, MailFolderId = "inbox", NotificationUrl = listener.Urls.First() + "/hook", UniqueID = "state" });
        await Send(Bob);
        // The wait times out after ten seconds if no notification arrives.
        Assert.Equal("state", (string)(await notified.Task.WaitAsync(TimeSpan.FromSeconds(10)))["value"][0]["clientState"]);
    }
}
