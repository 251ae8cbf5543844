// Stand-in for Amazon SQS, as far as the Integrator's AwsSqsService uses it: GetQueueUrl (also behind
// QueueExists), CreateQueue, SendMessage and ReceiveMessage. It speaks the AWS JSON 1.0 protocol that
// AWSSDK.SQS 3.7.500.5 sends (POST, header X-Amz-Target: AmazonSQS.<Op>, content-type
// application/x-amz-json-1.0) under /sqs, so a client uses ServiceURL = "http://127.0.0.1:PORT/sqs".
// Queues and messages live in memory only. Signatures are not checked. A received message stays hidden
// for the visibility timeout (the request's VisibilityTimeout, else the queue's VisibilityTimeout
// attribute, else 30 s) and then comes back, as in SQS; there is no DeleteMessage, no long polling
// (WaitTimeSeconds is ignored), no delay, no FIFO ordering or dedup, no message attributes.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JalbeZo.Stubs
{
    public static class SqsRoutes
    {
        public static void MapSqs(this WebApplication app)
        {
            // The SDK posts to the ServiceURL's path plus "/"; queue URLs (/sqs/<account>/<name>) are
            // accepted as endpoints too. Each app gets its own queues.
            var sqs = new SqsStandIn();
            app.MapPost("/sqs", sqs.Handle);
            app.MapPost("/sqs/{**rest}", sqs.Handle);
        }
    }

    internal sealed class SqsStandIn
    {
        private const string AccountId = "000000000000";
        private const string TargetPrefix = "AmazonSQS.";

        private sealed class SqsMessage
        {
            public string MessageId;
            public string Body;
            public string Md5OfBody;
            public long SentAt;
            public long FirstReceivedAt;
            public int ReceiveCount;
            public string ReceiptHandle;
            public DateTime VisibleAt;
        }

        private sealed class SqsQueue
        {
            public string Name;
            public Dictionary<string, string> Attributes = new Dictionary<string, string>();
            public List<SqsMessage> Messages = new List<SqsMessage>();
        }

        private sealed class SqsError : Exception
        {
            public readonly string Type;       // the JSON protocol's error shape name
            public readonly string QueryCode;  // the older query protocol's code, sent in x-amzn-query-error
            public SqsError(string type, string queryCode, string message) : base(message)
            {
                Type = type;
                QueryCode = queryCode;
            }
        }

        private readonly Dictionary<string, SqsQueue> Queues = new Dictionary<string, SqsQueue>(StringComparer.Ordinal);
        private readonly object Gate = new object();
        private static readonly Regex QueueNamePattern = new Regex("^[A-Za-z0-9_-]{1,80}$");

        public async Task Handle(HttpContext ctx)
        {
            string target = ctx.Request.Headers["X-Amz-Target"].ToString();
            ctx.Response.Headers["x-amzn-RequestId"] = Guid.NewGuid().ToString();
            JsonObject result;
            try
            {
                if (!target.StartsWith(TargetPrefix, StringComparison.Ordinal))
                    throw new SqsError("com.amazon.coral.service#UnknownOperationException", "UnknownOperation",
                        "Missing or unknown X-Amz-Target header (this stand-in speaks the AWS JSON 1.0 protocol only).");

                JsonObject input;
                try
                {
                    using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
                    string text = await reader.ReadToEndAsync();
                    input = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject;
                }
                catch (JsonException)
                {
                    input = null;
                }
                if (input == null)
                    throw new SqsError("com.amazon.coral.service#SerializationException", "SerializationException",
                        "The request body is not a JSON object.");

                string baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}/sqs";
                result = target.Substring(TargetPrefix.Length) switch
                {
                    "CreateQueue" => CreateQueue(input, baseUrl),
                    "GetQueueUrl" => GetQueueUrl(input, baseUrl),
                    "SendMessage" => SendMessage(input),
                    "ReceiveMessage" => ReceiveMessage(input),
                    _ => throw new SqsError("com.amazon.coral.service#UnknownOperationException", "UnknownOperation",
                        $"Operation {target} is not supported by this stand-in."),
                };
            }
            catch (SqsError e)
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.Headers["x-amzn-query-error"] = e.QueryCode + ";Sender";
                result = new JsonObject { ["__type"] = e.Type, ["message"] = e.Message };
            }
            ctx.Response.ContentType = "application/x-amz-json-1.0";
            await ctx.Response.WriteAsync(result.ToJsonString());
        }

        private JsonObject CreateQueue(JsonObject input, string baseUrl)
        {
            string name = RequiredString(input, "QueueName");
            // The pattern leaves out the dot, so a name ending in ".fifo" is rejected here,
            // whereas SQS accepts such a name when it creates a FIFO queue.
            if (!QueueNamePattern.IsMatch(name))
                throw new SqsError("com.amazonaws.sqs#InvalidParameterValue", "InvalidParameterValue",
                    "Can only include alphanumeric characters, hyphens, or underscores. 1 to 80 in length");
            lock (Gate)
            {
                // When the name already exists, this returns the existing queue's URL and drops
                // the new Attributes, even if they differ; SQS instead fails with
                // QueueAlreadyExists when the attributes differ.
                if (!Queues.TryGetValue(name, out var queue))
                {
                    queue = new SqsQueue { Name = name };
                    if (input["Attributes"] is JsonObject attributes)
                        foreach (var pair in attributes)
                            queue.Attributes[pair.Key] = pair.Value?.ToString();
                    Queues[name] = queue;
                }
                return new JsonObject { ["QueueUrl"] = $"{baseUrl}/{AccountId}/{name}" };
            }
        }

        private JsonObject GetQueueUrl(JsonObject input, string baseUrl)
        {
            string name = RequiredString(input, "QueueName");
            lock (Gate)
            {
                if (!Queues.ContainsKey(name))
                    throw NoQueue();
                return new JsonObject { ["QueueUrl"] = $"{baseUrl}/{AccountId}/{name}" };
            }
        }

        private JsonObject SendMessage(JsonObject input)
        {
            string body = RequiredString(input, "MessageBody");
            // Only an empty body is refused here; SQS also rejects bodies over its size limit and
            // bodies with characters outside its allowed set.
            if (body.Length == 0)
                throw new SqsError("com.amazonaws.sqs#InvalidParameterValue", "InvalidParameterValue",
                    "The request must contain the parameter MessageBody.");
            var message = new SqsMessage
            {
                MessageId = Guid.NewGuid().ToString(),
                Body = body,
                Md5OfBody = Md5Hex(body),
                SentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                VisibleAt = DateTime.MinValue,
            };
            lock (Gate)
            {
                QueueFor(input).Messages.Add(message);
            }
            return new JsonObject { ["MD5OfMessageBody"] = message.Md5OfBody, ["MessageId"] = message.MessageId };
        }

        private JsonObject ReceiveMessage(JsonObject input)
        {
            int max = OptionalInt(input, "MaxNumberOfMessages") ?? 1;
            if (max < 1 || max > 10)
                throw new SqsError("com.amazonaws.sqs#InvalidParameterValue", "InvalidParameterValue",
                    "Value for parameter MaxNumberOfMessages is invalid. Reason: Must be between 1 and 10.");
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (string list in new[] { "AttributeNames", "MessageSystemAttributeNames" })
                if (input[list] is JsonArray names)
                    foreach (var n in names)
                        wanted.Add(n?.ToString());

            var messages = new JsonArray();
            lock (Gate)
            {
                var queue = QueueFor(input);
                // The timeout is used as given, with no range check; SQS rejects a
                // VisibilityTimeout below 0 or above 43200 seconds.
                int visibility = OptionalInt(input, "VisibilityTimeout")
                    ?? (queue.Attributes.TryGetValue("VisibilityTimeout", out var v) && int.TryParse(v, out var q) ? q : 30);
                var now = DateTime.UtcNow;
                foreach (var m in queue.Messages.Where(m => m.VisibleAt <= now).Take(max))
                {
                    m.ReceiveCount++;
                    if (m.FirstReceivedAt == 0)
                        m.FirstReceivedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    m.ReceiptHandle = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                        $"{queue.Name}:{m.MessageId}:{Guid.NewGuid():N}"));
                    m.VisibleAt = now.AddSeconds(visibility);

                    var item = new JsonObject
                    {
                        ["MessageId"] = m.MessageId,
                        ["ReceiptHandle"] = m.ReceiptHandle,
                        ["MD5OfBody"] = m.Md5OfBody,
                        ["Body"] = m.Body,
                    };
                    var attributes = new JsonObject();
                    void Add(string key, string value)
                    {
                        if (wanted.Contains("All") || wanted.Contains(key))
                            attributes[key] = value;
                    }
                    Add("SenderId", AccountId);
                    Add("SentTimestamp", m.SentAt.ToString());
                    Add("ApproximateReceiveCount", m.ReceiveCount.ToString());
                    Add("ApproximateFirstReceiveTimestamp", m.FirstReceivedAt.ToString());
                    if (attributes.Count > 0)
                        item["Attributes"] = attributes;
                    messages.Add(item);
                }
            }
            var result = new JsonObject();
            if (messages.Count > 0)
                result["Messages"] = messages;
            return result;
        }

        // The queue a QueueUrl names: its last path segment is the queue's name. Caller holds Gate.
        private SqsQueue QueueFor(JsonObject input)
        {
            string url = RequiredString(input, "QueueUrl");
            string name = url.TrimEnd('/');
            name = name.Substring(name.LastIndexOf('/') + 1);
            if (!Queues.TryGetValue(name, out var queue))
                throw NoQueue();
            return queue;
        }

        private static SqsError NoQueue() =>
            new SqsError("com.amazonaws.sqs#QueueDoesNotExist", "AWS.SimpleQueueService.NonExistentQueue",
                "The specified queue does not exist.");

        private static string RequiredString(JsonObject input, string name)
        {
            if (input[name] is JsonValue value && value.TryGetValue<string>(out var s))
                return s;
            throw new SqsError("com.amazonaws.sqs#MissingParameter", "MissingParameter",
                $"The request must contain the parameter {name}.");
        }

        private static int? OptionalInt(JsonObject input, string name)
        {
            if (input[name] is JsonValue value && value.TryGetValue<int>(out var i))
                return i;
            return null;
        }

        private static string Md5Hex(string text) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
