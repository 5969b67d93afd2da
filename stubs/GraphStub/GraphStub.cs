// Stand-in for Microsoft Graph's mail API (v1.0): users and contacts from seed.json; folders,
// messages, categories and subscriptions in memory. Sign-in is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.OData.UriParser;
using static Microsoft.OData.UriParser.BinaryOperatorKind;

namespace ALVOVIA.EmailCore.GraphStub;

public class GraphStub
{
    static readonly HttpClient http = new HttpClient();
    static readonly List<(JsonNode User, string Folder, JsonNode Subscription)> subscriptions = new();
    // Users hold their mailboxes; folders hold child folders and messages.
    static JsonObject root;

    public static void Main(string[] args)
    {
        Create(args).Run();
    }

    public static WebApplication Create(string[] args)
    {
        root = new JsonObject { ["users"] = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json"))) };
        foreach (var user in root["users"].AsArray())
        {
            user["outlook"] = new JsonObject { ["masterCategories"] = new JsonArray() };
            user["mailFolders"] = new JsonArray();
            foreach (var name in new[] { "Inbox", "Drafts", "Sent Items", "Deleted Items" })
                Add(user["mailFolders"].AsArray(), new JsonObject { ["id"] = name.Replace(" ", "").ToLower(), ["displayName"] = name }, true);
        }
        var app = WebApplication.CreateBuilder(args).Build();
        app.Use(async (c, next) =>
        {
            try
            {
                await next();
            }
            catch (BadHttpRequestException e)
            {
                c.Response.StatusCode = e.StatusCode;
                await c.Response.WriteAsJsonAsync(new { error = new { code = e.StatusCode.ToString(), message = e.Message } });
            }
        });
        // This stub ignores $select and returns every stored field, while Graph returns only the
        // selected properties.
        app.MapGet("/v1.0/{**path}", (HttpContext c, string path) => Walk(path) is var node && node is JsonObject item ? Results.Json(Shape(c, item)) : List(c, (IEnumerable<JsonNode>)node));
        // New items come back with 200 here, where Graph answers a create with 201 Created.
        app.MapPost("/v1.0/{**path}", (string path, JsonObject body) => Add((JsonArray)Walk(path), body, path.EndsWith("Folders")));
        app.MapPatch("/v1.0/{**path}", (string path, JsonObject body) =>
        {
            var item = (JsonNode)Walk(path);
            foreach (var field in body)
                item[field.Key] = field.Value?.DeepClone();
            return item.DeepClone();
        });
        // Deletion answers 200 with true or false, where Graph answers 204 with no body.
        app.MapDelete("/v1.0/{**path}", (string path) => Walk(path) is JsonNode item && item.Parent.AsArray().Remove(item));
        app.MapPost("/v1.0/users/{u}/messages", (string u, JsonObject body) => Store(User(u), "drafts", Compose(User(u), body), true));
        // Answers 200 with the sent message, where Graph's sendMail answers 202 Accepted with no
        // body.
        app.MapPost("/v1.0/users/{u}/sendMail", (string u, JsonObject body) => Deliver(User(u), Compose(User(u), body["message"].AsObject()), (bool?)body["saveToSentItems"] != false));
        // These actions also answer 200 with a message; Graph answers reply, replyAll, forward and
        // send with 202 and no body.
        app.MapPost("/v1.0/users/{u}/messages/{m}/{action}", (string u, string m, string action, JsonObject body) =>
        {
            var original = (JsonNode)Walk($"users/{u}/messages/{m}");
            if (action == "send" && original.Parent.AsArray().Remove(original))
                return Deliver(User(u), original, true);
            var reply = Respond(User(u), original, action.Replace("create", "").ToLower(), body);
            return action.StartsWith("create") ? Store(User(u), "drafts", reply, true) : Deliver(User(u), reply, true);
        });
        app.MapPost("/v1.0/subscriptions", async (JsonObject body) =>
        {
            var resource = Regex.Match((string)body["resource"], @"users/([^/]+)/(mailFolders\('([^']+)'\)/)?messages$").Groups;
            var folder = resource[3].Success ? (string)((JsonNode)Walk($"users/{resource[1]}/mailFolders/{resource[3]}"))["id"] : null;
            body["id"] = NewId();
            var answer = await http.PostAsync(body["notificationUrl"] + "?validationToken=" + body["id"], null).ContinueWith(t => t.IsCompletedSuccessfully ? t.Result.Content.ReadAsStringAsync().Result : "");
            if (answer != (string)body["id"])
                throw new BadHttpRequestException("Subscription validation request failed. Notification endpoint must respond with 200 OK to validation request.");
            subscriptions.Add((User(resource[1].Value), folder, body));
            return body;
        });
        return app;
    }

    static string NewId() => Guid.NewGuid().ToString();

    static bool Same(JsonNode a, object b) => string.Equals(a?.ToString(), b?.ToString(), StringComparison.OrdinalIgnoreCase);

    static IEnumerable<JsonNode> Descendants(IEnumerable<JsonNode> items) =>
        items.SelectMany(x => x["childFolders"] is JsonArray children ? Descendants(children).Prepend(x) : new[] { x });

    // A name steps into a property, an id into an item (folders at any depth).
    static object Walk(string path)
    {
        object node = root;
        foreach (var step in path.Split('/'))
        {
            node = node is JsonObject user && step == "messages" && user["mailFolders"] != null ? Descendants(user["mailFolders"].AsArray()).SelectMany(f => f["messages"].AsArray())
                : node is JsonObject item ? item[step]
                : Descendants((IEnumerable<JsonNode>)node).FirstOrDefault(x => Same(x["id"], step) || Same(x["mail"], step));
            if (node == null)
                throw new BadHttpRequestException($"The resource '{step}' was not found.", 404);
        }
        return node;
    }

    static JsonNode User(string u) => (JsonNode)Walk("users/" + u);

    static JsonNode Add(JsonArray items, JsonObject item, bool folder)
    {
        if (items.Any(x => Same(x["displayName"], item["displayName"])))
            throw new BadHttpRequestException($"An item named '{item["displayName"]}' already exists.", 409);
        item["id"] ??= NewId();
        if (folder)
        {
            item["childFolders"] = new JsonArray();
            item["messages"] = new JsonArray();
        }
        items.Add(item);
        return item.DeepClone();
    }

    static JsonNode Compose(JsonNode user, JsonObject source)
    {
        var message = source.DeepClone();
        message["from"] = new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = (string)user["displayName"], ["address"] = (string)user["mail"] } };
        message["sender"] = message["from"].DeepClone();
        message["conversationId"] ??= NewId();
        message["bodyPreview"] = message["body"]?["content"]?.DeepClone();
        foreach (var key in new[] { "toRecipients", "ccRecipients", "bccRecipients", "attachments" })
            message[key] ??= new JsonArray();
        foreach (var attachment in message["attachments"].AsArray())
        {
            attachment["id"] = NewId();
            attachment["size"] = Convert.FromBase64String((string)attachment["contentBytes"]).Length;
        }
        message["hasAttachments"] = message["attachments"].AsArray().Count > 0;
        return message;
    }

    static JsonNode Respond(JsonNode user, JsonNode original, string kind, JsonObject body)
    {
        var others = kind == "replyall" ? original["toRecipients"].AsArray().Concat(original["ccRecipients"].AsArray()) : new JsonArray();
        var to = kind == "forward" ? new JsonNode[0] : others.Where(r => !Same(r["emailAddress"]["address"], user["mail"])).Prepend(original["from"]);
        var reply = new JsonObject { ["subject"] = (kind == "forward" ? "FW: " : "RE: ") + original["subject"], ["conversationId"] = (string)original["conversationId"] };
        reply["toRecipients"] = new JsonArray(to.Select(r => r.DeepClone()).ToArray());
        foreach (var field in body["message"]?.AsObject() ?? new JsonObject())
            if (field.Value is not (null or JsonArray { Count: 0 }))
                reply[field.Key] = field.Value.DeepClone();
        return Compose(user, reply);
    }

    static JsonNode Store(JsonNode user, string folder, JsonNode message, bool isRead)
    {
        message["id"] = NewId();
        message["isRead"] = isRead;
        message["isDraft"] = folder == "drafts";
        foreach (var key in new[] { "createdDateTime", "receivedDateTime", "sentDateTime" })
            message[key] = DateTime.UtcNow.ToString("s") + "Z";
        ((JsonNode)Walk($"users/{user["id"]}/mailFolders/{folder}"))["messages"].AsArray().Insert(0, message);
        // Every matching subscription gets a created notification, whatever its changeType or
        // expirationDateTime. Graph, by contrast, notifies only for the subscribed change types
        // and stops at expiry.
        foreach (var s in subscriptions.Where(s => s.User == user && (s.Folder ?? folder) == folder))
        {
            var change = new { subscriptionId = (string)s.Subscription["id"], changeType = "created", clientState = (string)s.Subscription["clientState"], resource = $"users/{user["id"]}/messages/{message["id"]}" };
            _ = http.PostAsync((string)s.Subscription["notificationUrl"], new StringContent(JsonSerializer.Serialize(new { value = new[] { change } }), null, "application/json"));
        }
        return message.DeepClone();
    }

    static JsonNode Deliver(JsonNode user, JsonNode message, bool saveToSentItems)
    {
        if (saveToSentItems)
            Store(user, "sentitems", message.DeepClone(), true);
        var addresses = new[] { "toRecipients", "ccRecipients", "bccRecipients" }.SelectMany(k => message[k].AsArray()).Select(r => r["emailAddress"]["address"]).ToList();
        foreach (var to in root["users"].AsArray().Where(u => addresses.Any(a => Same(a, u["mail"]))).ToList())
            Store(to, "inbox", message.DeepClone(), false);
        return message;
    }

    static IResult List(HttpContext c, IEnumerable<JsonNode> items)
    {
        var query = c.Request.Query;
        var filter = string.IsNullOrEmpty(query["$filter"]) ? null : new UriQueryExpressionParser(100).ParseFilter(query["$filter"]);
        var all = items.Where(x => (filter == null || Eval(filter, x, new Dictionary<string, JsonNode>()) is true) && (bool?)x["isHidden"] != true).ToList();
        var skip = int.TryParse(query["$skip"], out var s) ? s : 0;
        var top = int.TryParse(query["$top"], out var t) ? t : 10;
        var result = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(top).Select(x => Shape(c, x)).ToArray()) };
        if (skip + top < all.Count)
            result["@odata.nextLink"] = $"{c.Request.Scheme}://{c.Request.Host}{c.Request.Path}{QueryString.Create(query.Where(p => p.Key != "$skip").Append(new("$skip", $"{skip + top}")))}";
        return Results.Json(result);
    }

    // A folder's content shows as counts.
    static JsonNode Shape(HttpContext c, JsonNode item)
    {
        var result = item.DeepClone().AsObject();
        if (item["messages"] is JsonArray messages)
        {
            result["childFolderCount"] = item["childFolders"].AsArray().Count;
            result["totalItemCount"] = messages.Count;
            result["unreadItemCount"] = messages.Count(m => (bool)m["isRead"] == false);
        }
        foreach (var key in result.Select(p => p.Key).ToList())
            if (key is "contacts" or "outlook" or "mailFolders" or "childFolders" or "messages"
                || key is "attachments" or "singleValueExtendedProperties" && !c.Request.Query["$expand"].ToString().Contains(key))
                result.Remove(key);
        return result;
    }

    // Values compare as lower-case text; dates are stored in the literal's form.
    static object Eval(QueryToken token, JsonNode item, Dictionary<string, JsonNode> scope)
    {
        string Text(QueryToken t) => Eval(t, item, scope)?.ToString().ToLower() ?? "";
        bool Test(QueryToken t) => Eval(t, item, scope) is true;
        switch (token)
        {
            case BinaryOperatorToken b:
                int Order() => string.CompareOrdinal(Text(b.Left), Text(b.Right));
                return b.OperatorKind switch
                {
                    And => Test(b.Left) && Test(b.Right),
                    Or => Test(b.Left) || Test(b.Right),
                    Equal => Order() == 0,
                    NotEqual => Order() != 0,
                    LessThan => Order() < 0,
                    GreaterThan => Order() > 0,
                    LessThanOrEqual => Order() <= 0,
                    _ => Order() >= 0
                };
            case LiteralToken l:
                return l.Value is DateTimeOffset d ? d.UtcDateTime.ToString("s") + "Z" : l.Value;
            case FunctionCallToken f:
                var (text, part) = (Text(f.Arguments.First().ValueToken), Text(f.Arguments.Last().ValueToken));
                return f.Name == "startswith" ? text.StartsWith(part, StringComparison.Ordinal) : f.Name == "endswith" ? text.EndsWith(part, StringComparison.Ordinal) : text.Contains(part);
            case AnyToken a:
                return (Eval(a.Parent, item, scope) as JsonArray ?? new JsonArray()).Any(x => Eval(a.Expression, item, new(scope) { [a.Parameter] = x }) is true);
            case PathToken p:
                var node = (p.NextToken == null ? item : Eval(p.NextToken, item, scope) as JsonNode)?[p.Identifier];
                return node is JsonValue ? node.ToString() : node;
            default:
                return scope[((RangeVariableToken)token).Name];
        }
    }
}
