/*
 * Carries the mod's trade protocol between clients and the host. A client announces itself with a
 * hello console command, retried on a timer until the host's rules arrive, and sends drop and give
 * requests as more console commands whose arguments are network ids and plain numbers. The host
 * registers these commands by reflection in the game console's catalog, parses the arguments,
 * records each sender in the modded set and passes the request to Exchange. Replies go back as one
 * custom network message whose first byte selects Rules, Notice or Reject, so the client reader
 * must take fields in exactly the order the host writers put them.
 */
using RoR2;
using RoR2.Networking;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using Brateria.Shared;
using Log = Brateria.Shared.Log;
using Console = RoR2.Console;

namespace JustDropItems
{
    // Requests go to the host as console commands; the host answers modded clients with a network message.
    internal static class Net
    {
        /// <summary>
        /// The one message id used both ways: each client registers OnClientMessage for it, and
        /// Send uses it for every host reply.
        /// </summary>
        const short MsgType = 19012;
        const string CmdHello = "justdrop_hello", CmdDrop = "justdrop_drop", CmdGive = "justdrop_give";
        /// <summary>
        /// Sent as the only argument of the hello command.
        /// </summary>
        const int Protocol = 1;

        /// <summary>
        /// Host-side set of users known to run the mod. Hello, drop and give requests add to it, a
        /// lost user is removed and a stopping server clears it. Only these users get rules pushes,
        /// notice messages and rejection messages.
        /// </summary>
        readonly static HashSet<NetworkUser> modded = new HashSet<NetworkUser>();

        const float HelloRetryDelay = 3f;
        const int HelloTries = 5;

        /// <summary>
        /// Starts far in the past so that the first hello is never held back by the retry delay.
        /// </summary>
        static float helloSentAt = -100f;
        /// <summary>
        /// Null until a Rules message arrives, and reset when the client stops, so the next session
        /// asks again.
        /// </summary>
        internal static Rules HostRules;
        static int helloTries = 0;

        /// <summary>
        /// Read only by SendReject: when true, a rejection for a user without the mod is broadcast
        /// in chat instead of being dropped.
        /// </summary>
        internal static bool ChatContext;

        internal static void Init()
        {
            // Commands are registered once the game has loaded; RegisterCommands gives up with an
            // error if the console isn't there yet.
            RoR2Application.onLoad += RegisterCommands;

            NetworkManagerSystem.onStartClientGlobal += (client) => client.RegisterHandler(MsgType, OnClientMessage);
            // Clearing the tries as well as the rules lets the next connection start a full round
            // of hellos.
            NetworkManagerSystem.onStopClientGlobal += () => { HostRules = null; helloTries = 0; };
            NetworkManagerSystem.onStopServerGlobal += () => modded.Clear();

            NetworkUser.onPostNetworkUserStart += (user) =>
            {
                if (user && user.isLocalPlayer)
                {
                    helloTries = 0;
                    SendHello();
                }
            };
            // Keeps the host from trying to send replies to a user who has gone.
            NetworkUser.onNetworkUserLost += (user) => modded.Remove(user);

            // Only the host pushes rules; each user in the modded set gets the new rules right
            // away.
            Settings.RulesChanged += () =>
            {
                if (!NetworkServer.active) return;
                foreach (NetworkUser user in modded)
                    SendRules(user);
            };
        }

        #region Client

        enum Msg : byte { Rules = 1, Notice = 2, Reject = 3 }
        internal enum NoticeType : byte { Dropped, Gave }
        internal enum Target : byte { Item, Equipment, AltEquipment }

        /// <summary>
        /// Null when there is no local user or it has no network user yet; Submit and SendHello
        /// then do nothing.
        /// </summary>
        static NetworkUser LocalUser => LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;

        internal static void SendHello()
        {
            if (HostRules != null || !LocalUser || Console.instance == null) return;
            // At most one hello every HelloRetryDelay seconds, and at most HelloTries per
            // connection; once either limit holds, further calls are ignored.
            if (Time.unscaledTime - helloSentAt < HelloRetryDelay || helloTries >= HelloTries) return;

            helloSentAt = Time.unscaledTime;
            helloTries++;
            Submit(CmdHello + " " + Protocol);
        }

        // The local player sends hello when it loads in (onPostNetworkUserStart above), so reconnecting
        // clients get the rules again.
        internal static bool HostReady { get { if (HostRules == null) SendHello(); return HostRules != null; } }
        /// <summary>
        /// True only after all tries are spent and the delay has passed since the last one; with 5
        /// tries 3 seconds apart, that is at the earliest about 12 seconds after the first hello.
        /// </summary>
        internal static bool HostMissing => HostRules == null && helloTries >= HelloTries &&
                                            Time.unscaledTime - helloSentAt > HelloRetryDelay;

        /// <summary>
        /// Arguments reach the host as userArgs 0 to 4: owner id, target, index, amount and bar
        /// order; OnDrop reads the order from index 4.
        /// </summary>
        internal static void RequestDrop(CharacterMaster owner, Target target, int index, int amount)
            => Submit(CmdDrop + " " + NetId(owner) + " " + (byte)target + " " + index + " " + amount + " " + (byte)Settings.barOrder.Value);

        /// <summary>
        /// Same layout as a drop with the recipient id inserted at index 4, which pushes the bar
        /// order to index 5.
        /// </summary>
        internal static void RequestGive(CharacterMaster owner, Target target, int index, int amount, CharacterMaster recipient)
            => Submit(CmdGive + " " + NetId(owner) + " " + (byte)target + " " + index + " " + amount + " "
                      + NetId(recipient) + " " + (byte)Settings.barOrder.Value);

        /// <summary>
        /// A missing master or identity is sent as 0, which FindMaster on the host turns back into
        /// null.
        /// </summary>
        static uint NetId(CharacterMaster m) => m && m.networkIdentity ? m.networkIdentity.netId.Value : 0u;

        static void Submit(string cmd)
        {
            NetworkUser user = LocalUser;
            if (!user || Console.instance == null) return;
            if (Log.Verbose) Log.Info("Request: " + cmd);

            Console.instance.SubmitCmd(user, cmd, false);
        }

        static void OnClientMessage(NetworkMessage netMsg)
        {
            try
            {
                // The payload is unwrapped from its length-prefixed byte array; the first byte
                // inside is the message kind.
                NetworkReader r = new NetworkReader(netMsg.ReadMessage<Payload>().data);

                // A kind byte matching no case is ignored without an error.
                switch ((Msg)r.ReadByte())
                {
                    case Msg.Rules:
                        {
                            HostRules = Rules.Read(r);
                            if (Log.Verbose) Log.Info("Host rules received.");
                        }
                        break;
                    case Msg.Notice:
                        {
                            NoticeType type = (NoticeType)r.ReadByte();
                            string actor = r.ReadString(), owner = r.ReadString(), recipient = r.ReadString();
                            Target target = (Target)r.ReadByte();
                            // The host writes index + 1 as an unsigned packed number so that -1,
                            // meaning no item, travels as 0; subtracting 1 restores it.
                            int index = (int)r.ReadPackedUInt32() - 1;
                            int permanent = (int)r.ReadPackedUInt32(), ethereal = (int)r.ReadPackedUInt32(), temporary = (int)r.ReadPackedUInt32();

                            Chat.AddMessage(Notices.FormatNotice(type, actor, owner, recipient, target, index, permanent, ethereal, temporary));
                        }
                        break;
                    case Msg.Reject:
                        {
                            // Field order must match SendReject: reason, target, shifted index,
                            // name.
                            Tokens.Reject reason = (Tokens.Reject)r.ReadByte();
                            Target target = (Target)r.ReadByte();
                            int index = (int)r.ReadPackedUInt32() - 1;
                            string name = r.ReadString();

                            Chat.AddMessage(Notices.FormatReject(reason, target, index, name));
                        }
                        break;
                }
            }
            catch (Exception ex) { Log.Error("Bad message from the host: " + ex); }
        }

        #endregion

        #region Host

        static void RegisterCommands()
        {
            try
            {
                // ConCommand's members are found by reflection; if any lookup fails, none of the
                // three commands is registered.
                FieldInfo catalogField = GameMembers.Console_concommandCatalog.Find();
                Type conCommandType = GameMembers.ConCommand_flags.Type;
                FieldInfo flags = GameMembers.ConCommand_flags.Find();
                FieldInfo action = GameMembers.ConCommand_action.Find();
                FieldInfo helpText = GameMembers.ConCommand_helpText.Find();
                if (catalogField == null || conCommandType == null || flags == null || action == null || helpText == null ||
                    Console.instance == null)
                {
                    Log.Error("Can't register console commands (game updated?): dropping and giving won't work.");
                    return;
                }

                // The console keeps its commands in this dictionary keyed by command name.
                System.Collections.IDictionary catalog = (System.Collections.IDictionary)catalogField.GetValue(Console.instance);

                void Add(string name, Console.ConCommandDelegate run, string help)
                {
                    // The second argument allows a non-public constructor to be used.
                    object cmd = Activator.CreateInstance(conCommandType, true);
                    // The command runs on the host.
                    flags.SetValue(cmd, ConVarFlags.ExecuteOnServer);
                    action.SetValue(cmd, run);
                    helpText.SetValue(cmd, help);
                    // Assigning by key replaces any command already registered under the same
                    // name.
                    catalog[name] = cmd;
                }

                Add(CmdHello, OnHello, "Just Drop Items: a player with the mod joined.");
                Add(CmdDrop, OnDrop, "Just Drop Items: drop {owner} {item|equipment} {index} {amount}.");
                Add(CmdGive, OnGive, "Just Drop Items: give {owner} {item|equipment} {index} {amount} {recipient}.");
            }
            catch (Exception ex) { Log.Error("Can't register console commands: " + ex); }
        }

        static void OnHello(ConCommandArgs args)
        {
            // Only the host answers, and only to a known sender; the rules are sent at once so the
            // client can stop retrying its hello.
            if (!NetworkServer.active || !args.sender) return;

            modded.Add(args.sender);
            SendRules(args.sender);

            // Every connection is logged by the game already; the mod part is worth one line.
            if (Log.Verbose) Log.Info(Exchange.NameOf(args.sender) + " has the mod.");
        }

        static void OnDrop(ConCommandArgs args)
        {
            // Four arguments are required; the bar order, the fifth, is optional and Order falls
            // back when it is missing.
            if (!NetworkServer.active || !args.sender || args.userArgs.Count < 4) return;
            // The hello can be lost; a real request still means the mod is there.
            modded.Add(args.sender);

            // A malformed request is dropped silently, with no rejection sent back.
            if (!TryParse(args.userArgs, out CharacterMaster owner, out Target target, out int index, out int amount)) return;

            Exchange.Drop(args.sender, owner, target, index, amount, Order(args.userArgs, 4));
        }

        static void OnGive(ConCommandArgs args)
        {
            // Five arguments are required: owner, target, index, amount and recipient, with the
            // bar order optional at index 5.
            if (!NetworkServer.active || !args.sender || args.userArgs.Count < 5) return;
            modded.Add(args.sender);

            if (!TryParse(args.userArgs, out CharacterMaster owner, out Target target, out int index, out int amount)) return;

            // If this fails, the id is 0 and the recipient resolves to null, which is passed on
            // as is.
            uint.TryParse(args.userArgs[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint recipientId);

            Exchange.Give(args.sender, owner, target, index, amount, FindMaster(recipientId), Order(args.userArgs, 5));
        }

        static KindOrder Order(List<string> a, int i)
        {
            // Any missing, unparsable, negative or too large value falls back to
            // PermanentEtherealTemporary; a value from 0 up to TemporaryEtherealPermanent's number
            // is cast straight through.
            return a.Count > i && int.TryParse(a[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int o) && o >= 0 && o <= (int)KindOrder.TemporaryEtherealPermanent
                ? (KindOrder)o : KindOrder.PermanentEtherealTemporary;
        }

        /// <summary>
        /// Callers have already checked that a holds at least four entries. Only the target is
        /// range-checked here (0 to 2); index and amount go on unchecked, and the result is true
        /// even when the owner resolves to null.
        /// </summary>
        static bool TryParse(List<string> a, out CharacterMaster owner, out Target target, out int index, out int amount)
        {
            owner = null; target = Target.Item; index = -1; amount = 0;

            if (!uint.TryParse(a[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint ownerId)) return false;
            if (!int.TryParse(a[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int t) || t < (int)Target.Item || t > (int)Target.AltEquipment) return false;
            if (!int.TryParse(a[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out index) ||
                !int.TryParse(a[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) return false;

            target = (Target)t;
            owner = FindMaster(ownerId);
            return true;
        }

        /// <summary>
        /// Id 0 or an object with no CharacterMaster both give null; the lookup only sees objects
        /// the server has spawned.
        /// </summary>
        static CharacterMaster FindMaster(uint netId)
        {
            if (netId == 0u) return null;
            GameObject go = NetworkServer.FindLocalObject(new NetworkInstanceId(netId));
            return go ? go.GetComponent<CharacterMaster>() : null;
        }

        #region Messages

        // NetworkConnection.Send takes a MessageBase; this one wraps a raw byte payload.
        sealed class Payload : MessageBase
        {
            public byte[] data;
            /// <summary>
            /// Length-prefixed so that Deserialize reads back exactly these bytes.
            /// </summary>
            public override void Serialize(NetworkWriter writer) => writer.WriteBytesAndSize(data, data.Length);
            public override void Deserialize(NetworkReader reader) => data = reader.ReadBytesAndSize();
        }

        static void SendRules(NetworkUser user)
        {
            NetworkWriter w = new NetworkWriter();
            w.Write((byte)Msg.Rules);
            Exchange.CurrentRules.Write(w);
            Send(user, w);
        }

        // Modded clients get the rejection as a message; others, when the request came from chat, get it
        // as a chat broadcast.
        internal static void SendReject(NetworkUser user, Tokens.Reject reason, Target target = Target.Item,
                                        int index = -1, string name = "")
        {
            if (Log.Verbose) Log.Info($"Refused {Exchange.NameOf(user)}: {reason}");

            if (!user) return;

            if (!modded.Contains(user))
            {
                if (ChatContext) Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = Notices.FormatReject(reason, target, index, name) });
                return;
            }

            NetworkWriter w = new NetworkWriter();
            w.Write((byte)Msg.Reject);
            w.Write((byte)reason);
            w.Write((byte)target);
            // Shifted by one so that -1, meaning no item, encodes as 0; OnClientMessage subtracts
            // it again.
            w.WritePackedUInt32((uint)(index + 1));
            w.Write(name ?? string.Empty);
            Send(user, w);
        }

        /// <summary>
        /// Only users in the modded set receive the notice; others get nothing from here. The field
        /// order must match the Notice case in OnClientMessage.
        /// </summary>
        internal static void BroadcastNotice(NoticeType type, string actor, string owner, string recipient,
                                             Target target, int index, int permanent, int ethereal, int temporary)
        {
            NetworkWriter w = new NetworkWriter();
            w.Write((byte)Msg.Notice);
            w.Write((byte)type);
            w.Write(actor ?? string.Empty);
            w.Write(owner ?? string.Empty);
            w.Write(recipient ?? string.Empty);
            w.Write((byte)target);
            w.WritePackedUInt32((uint)(index + 1));
            w.WritePackedUInt32((uint)permanent);
            w.WritePackedUInt32((uint)ethereal);
            w.WritePackedUInt32((uint)temporary);

            // The same writer is reused for each user; Send copies its bytes into a new payload
            // each time.
            foreach (NetworkUser user in modded)
                Send(user, w);

        }

        static void Send(NetworkUser user, NetworkWriter w)
        {
            // Users without a connection to the client are skipped.
            if (!user || user.connectionToClient == null) return;

            // A failed send is logged as a warning and not rethrown, so one bad connection doesn't
            // stop a loop over the other users.
            try { user.connectionToClient.Send(MsgType, new Payload { data = w.ToArray() }); }
            catch (Exception ex) { Log.Warn("Can't send to " + Exchange.NameOf(user) + ": " + ex.Message); }
        }
        #endregion

        #endregion
    }
}
