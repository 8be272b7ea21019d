using System;
using System.Collections.Generic;
namespace MideNix { public sealed class QueuedNotification { public int Id; public int SenderId; public string SenderName; } public sealed class NotificationQueues { public Dictionary<string, List<QueuedNotification>> Avatars=new Dictionary<string, List<QueuedNotification>>(StringComparer.Ordinal); } public sealed class ServerBanner { public int id; public int frequencyInMn; public int iterations; public int priority; public int color; public Dictionary<string,string> text; } }
