// MongoStandIn: a small stand-in for a MongoDB server (none can be installed here), for the tests and tries of
// MongoDBRepository. It listens on 127.0.0.1 at the port given as the first argument, else by the environment
// variable MONGO_STANDIN_PORT, else 27017. It speaks as much of the wire protocol as MongoDB.Driver 3.14 needs
// (the OP_QUERY handshake, then OP_MSG commands) and keeps every collection in memory; Query.cs does the matching,
// sorting, projection and updates.
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoStandIn;

public static class Program
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    private static readonly Dictionary<string, List<BsonDocument>> Collections = new();
    private static int _requestId, _connectionId;

    public static async Task Main(string[] args)
    {
        var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("MONGO_STANDIN_PORT") ?? "27017");
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"MongoStandIn listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    private static async Task Serve(TcpClient client)
    {
        var connectionId = Interlocked.Increment(ref _connectionId);
        using (client)
        {
            var stream = client.GetStream();
            var header = new byte[16];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                    await stream.ReadExactlyAsync(body);
                    int requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
                    var (reply, replyCode) = opCode == OpQuery ? (Handshake(body, connectionId), OpReply) : (Message(body, connectionId), OpMsg);
                    var frame = new MemoryStream();
                    var writer = new BinaryWriter(frame);
                    writer.Write(16 + reply.Length);
                    writer.Write(Interlocked.Increment(ref _requestId));
                    writer.Write(requestId);
                    writer.Write(replyCode);
                    writer.Write(reply);
                    await stream.WriteAsync(frame.ToArray());
                }
            }
            catch (Exception e) when (e is EndOfStreamException or IOException)
            {
            }
        }
    }

    /// <summary>OP_QUERY (the handshake): answered with OP_REPLY.</summary>
    private static byte[] Handshake(byte[] body, int connectionId)
    {
        var position = 4;
        while (body[position++] != 0)
        {
        }
        position += 8;
        var query = ReadDocument(body, ref position);
        if (query.Contains("$query"))
        {
            query = query["$query"].AsBsonDocument;
        }
        var reply = new MemoryStream();
        var writer = new BinaryWriter(reply);
        writer.Write(0);
        writer.Write(0L);
        writer.Write(0);
        writer.Write(1);
        writer.Write(Execute(query, connectionId).ToBson());
        return reply.ToArray();
    }

    /// <summary>OP_MSG: a body section, and document sequences that join the command under their identifiers.</summary>
    private static byte[] Message(byte[] body, int connectionId)
    {
        var end = body.Length - ((BitConverter.ToUInt32(body, 0) & 1) != 0 ? 4 : 0);
        var position = 4;
        var command = new BsonDocument();
        var sequences = new BsonDocument();
        while (position < end)
        {
            if (body[position++] == 0)
            {
                command = ReadDocument(body, ref position);
                continue;
            }
            var sectionEnd = position + BitConverter.ToInt32(body, position);
            var start = position += 4;
            while (body[position++] != 0)
            {
            }
            var documents = new BsonArray();
            sequences[Encoding.UTF8.GetString(body, start, position - start - 1)] = documents;
            while (position < sectionEnd)
            {
                documents.Add(ReadDocument(body, ref position));
            }
        }
        command.Merge(sequences);
        return [0, 0, 0, 0, 0, .. Execute(command, connectionId).ToBson()];
    }

    private static BsonDocument ReadDocument(byte[] body, ref int position)
    {
        var length = BitConverter.ToInt32(body, position);
        var document = BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(position, length).ToArray());
        position += length;
        return document;
    }

    private static BsonDocument Execute(BsonDocument command, int connectionId)
    {
        var name = command.GetElement(0).Name;
        try
        {
            lock (Collections)
            {
                return name.ToLowerInvariant() switch
                {
                    "hello" or "ismaster" => Hello(connectionId),
                    "ping" or "endsessions" or "killcursors" => new BsonDocument("ok", 1.0),
                    "insert" => Insert(Collection(command), command["documents"].AsBsonArray),
                    "find" => Find(command),
                    "update" => Update(Collection(command), command["updates"].AsBsonArray),
                    "delete" => Delete(Collection(command), command["deletes"].AsBsonArray),
                    "aggregate" => Cursor(command, Query.Aggregate(Collection(command), command["pipeline"].AsBsonArray)),
                    _ => throw new CommandException(59, $"no such command: '{name}'"),
                };
            }
        }
        catch (CommandException e)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e.Code } };
        }
    }

    private static BsonDocument Hello(int connectionId) => new()
    {
        { "helloOk", true },
        { "ismaster", true },
        { "isWritablePrimary", true },
        { "maxBsonObjectSize", 16 * 1024 * 1024 },
        { "maxMessageSizeBytes", 48_000_000 },
        { "maxWriteBatchSize", 100_000 },
        { "localTime", DateTime.UtcNow },
        { "logicalSessionTimeoutMinutes", 30 },
        { "connectionId", connectionId },
        { "minWireVersion", 0 },
        { "maxWireVersion", 21 },
        { "readOnly", false },
        { "ok", 1.0 },
    };

    private static List<BsonDocument> Collection(BsonDocument command)
    {
        var key = Namespace(command);
        if (!Collections.TryGetValue(key, out var documents))
        {
            Collections[key] = documents = new List<BsonDocument>();
        }
        return documents;
    }

    private static string Namespace(BsonDocument command) => $"{command["$db"]}.{command[0]}";

    private static BsonDocument Insert(List<BsonDocument> collection, BsonArray documents)
    {
        var inserted = 0;
        foreach (var document in documents.Select(d => d.AsBsonDocument))
        {
            if (!document.Contains("_id"))
            {
                document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            }
            if (collection.Any(d => Query.Equal(d["_id"], document["_id"])))
            {
                return new BsonDocument
                {
                    { "n", inserted },
                    { "writeErrors", new BsonArray { new BsonDocument { { "index", inserted }, { "code", 11000 }, { "errmsg", $"E11000 duplicate key error dup key: {{ _id: {document["_id"]} }}" } } } },
                    { "ok", 1.0 },
                };
            }
            collection.Add(document);
            inserted++;
        }
        return new BsonDocument { { "n", inserted }, { "ok", 1.0 } };
    }

    private static BsonDocument Find(BsonDocument command)
    {
        IEnumerable<BsonDocument> found = Query.Sort(Collection(command).Where(d => Query.Matches(d, command.GetValue("filter", new BsonDocument()).AsBsonDocument)),
            command.GetValue("sort", new BsonDocument()).AsBsonDocument).Skip(command.GetValue("skip", 0).ToInt32());
        var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
        if (limit > 0)
        {
            found = found.Take(limit);
        }
        var projection = command.GetValue("projection", new BsonDocument()).AsBsonDocument;
        return Cursor(command, found.Select(d => Query.Project(d, projection)));
    }

    private static BsonDocument Cursor(BsonDocument command, IEnumerable<BsonDocument> batch) => new()
    {
        { "cursor", new BsonDocument { { "firstBatch", new BsonArray(batch) }, { "id", 0L }, { "ns", Namespace(command) } } },
        { "ok", 1.0 },
    };

    private static BsonDocument Update(List<BsonDocument> collection, BsonArray updates)
    {
        int matched = 0, modified = 0;
        foreach (var update in updates.Select(u => u.AsBsonDocument))
        {
            var targets = collection.Where(d => Query.Matches(d, update["q"].AsBsonDocument)).ToList();
            foreach (var target in update.GetValue("multi", false).ToBoolean() ? targets : targets.Take(1))
            {
                var updated = Query.Apply(target, update["u"].AsBsonDocument);
                matched++;
                if (!updated.Equals(target))
                {
                    collection[collection.IndexOf(target)] = updated;
                    modified++;
                }
            }
        }
        return new BsonDocument { { "n", matched }, { "nModified", modified }, { "ok", 1.0 } };
    }

    private static BsonDocument Delete(List<BsonDocument> collection, BsonArray deletes)
    {
        var deleted = 0;
        foreach (var delete in deletes.Select(d => d.AsBsonDocument))
        {
            var targets = collection.Where(d => Query.Matches(d, delete["q"].AsBsonDocument)).ToList();
            foreach (var target in delete.GetValue("limit", 0).ToInt32() == 1 ? targets.Take(1) : targets)
            {
                collection.Remove(target);
                deleted++;
            }
        }
        return new BsonDocument { { "n", deleted }, { "ok", 1.0 } };
    }
}

/// <summary>A command's failure, sent back as { ok: 0, errmsg, code }.</summary>
public class CommandException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
