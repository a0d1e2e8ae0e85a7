/*
 * Defines four message kinds as sealed nested subclasses, each tagged 0 to 3 by its constructor
 * and built through the New* factory methods. Two kinds carry a completion source plus a string,
 * one carries a PushResponse<T>, and ClearQueue carries only a completion source. Equality and
 * hashing compare the tag first and then that kind's fields.
 */
using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using FsToolkit.ErrorHandling;
using Microsoft.FSharp.Core;
using NBomber.Contracts;
using Logger = Serilog.ILogger;

namespace NBomber.Extensions.Push
{
	[Serializable]
	internal abstract class ActorMessage<T> : IEquatable<ActorMessage<T>>
	{
		/// <summary>
		/// Each subclass constructor fixes this value: 0 InitQueueForClient, 1
		/// ReceivedPushResponse, 2 SubscribeOnResponse, 3 ClearQueue. The Is* properties and the
		/// casts in Equals rely on this mapping.
		/// </summary>
		internal readonly int _tag;

		internal ActorMessage(int tag) => _tag = tag;

		internal int Tag => _tag;

		internal bool IsInitQueueForClient => Tag == 0;
		internal bool IsReceivedPushResponse => Tag == 1;
		internal bool IsSubscribeOnResponse => Tag == 2;
		internal bool IsClearQueue => Tag == 3;

		internal static ActorMessage<T> NewInitQueueForClient(TaskCompletionSource<Unit> _awaiterTsc, string item2) =>
			new InitQueueForClient(_awaiterTsc, item2);

		internal static ActorMessage<T> NewReceivedPushResponse(PushResponse<T> item) =>
			new ReceivedPushResponse(item);

		internal static ActorMessage<T> NewSubscribeOnResponse(TaskCompletionSource<PushResponse<T>> _awaiterTsc, string item2) =>
			new SubscribeOnResponse(_awaiterTsc, item2);

		internal static ActorMessage<T> NewClearQueue(TaskCompletionSource<Unit> _awaiterTsc) =>
			new ClearQueue(_awaiterTsc);

		/// <summary>
		/// Mixes a field's hash into the running hash by adding it to the hash shifted left 6 and
		/// right 2, plus a fixed constant. For example, hash 0 and value 5 give that constant plus
		/// 5.
		/// </summary>
		private static int Combine(int hash, int value) =>
			-1640531527 + (value + ((hash << 6) + (hash >> 2)));

		public sealed override int GetHashCode()
		{
			// Seeding with the tag makes kinds with identical field hashes hash differently. A
			// null field contributes 0.
			var hash = Tag;
			switch (this)
			{
				case InitQueueForClient init:
					hash = Combine(hash, init.item2?.GetHashCode() ?? 0);
					hash = Combine(hash, init.awaiterTsc?.GetHashCode() ?? 0);
					break;
				case ReceivedPushResponse received:
					hash = Combine(hash, received.item?.GetHashCode() ?? 0);
					break;
				case SubscribeOnResponse subscribe:
					hash = Combine(hash, subscribe.item2?.GetHashCode() ?? 0);
					hash = Combine(hash, subscribe.awaiterTsc?.GetHashCode() ?? 0);
					break;
				case ClearQueue clear:
					hash = Combine(hash, clear.awaiterTsc?.GetHashCode() ?? 0);
					break;
			}
			return hash;
		}

		public bool Equals(ActorMessage<T> obj)
		{
			// Comparing tags first keeps the casts below from failing, because equal tags mean the
			// same subclass.
			if (obj == null || _tag != obj._tag)
				return false;

			switch (this)
			{
				case InitQueueForClient init:
					var otherInit = (InitQueueForClient)obj;
					// TaskCompletionSource does not override Equals, so two messages match only
					// when they hold the same awaiter instance and equal strings.
					return Equals(init.awaiterTsc, otherInit.awaiterTsc) && string.Equals(init.item2, otherInit.item2);
				case ReceivedPushResponse received:
					return Equals(received.item, ((ReceivedPushResponse)obj).item);
				case SubscribeOnResponse subscribe:
					var otherSubscribe = (SubscribeOnResponse)obj;
					return Equals(subscribe.awaiterTsc, otherSubscribe.awaiterTsc) && string.Equals(subscribe.item2, otherSubscribe.item2);
				case ClearQueue clear:
					return Equals(clear.awaiterTsc, ((ClearQueue)obj).awaiterTsc);
				// Reached only by a subclass outside the four kinds handled above.
				default:
					return false;
			}
		}

		/// <summary>
		/// Any argument that is not an ActorMessage&lt;T&gt;, including null, is unequal.
		/// </summary>
		public sealed override bool Equals(object obj) =>
			obj is ActorMessage<T> message && Equals(message);

		[Serializable]
		internal sealed class InitQueueForClient : ActorMessage<T>
		{
			internal readonly TaskCompletionSource<Unit> awaiterTsc;
			internal readonly string item2;

			internal InitQueueForClient(TaskCompletionSource<Unit> _awaiterTsc, string _item2) : base(0)
			{
				awaiterTsc = _awaiterTsc;
				item2 = _item2;
			}

			internal string Item2 => item2;
		}
		[Serializable]
		internal sealed class ReceivedPushResponse : ActorMessage<T>
		{
			internal readonly PushResponse<T> item;
			internal ReceivedPushResponse(PushResponse<T> _item) : base(1) => item = _item;

			internal PushResponse<T> Item => item;
		}
		[Serializable]
		internal sealed class SubscribeOnResponse : ActorMessage<T>
		{
			internal readonly TaskCompletionSource<PushResponse<T>> awaiterTsc;
			internal readonly string item2;

			internal SubscribeOnResponse(TaskCompletionSource<PushResponse<T>> _awaiterTsc, string _item2) : base(2)
			{
				awaiterTsc = _awaiterTsc;
				item2 = _item2;
			}

			internal string Item2 => item2;
		}
		[Serializable]
		internal sealed class ClearQueue : ActorMessage<T>
		{
			internal readonly TaskCompletionSource<Unit> awaiterTsc;
			/// <summary>
			/// Tag 3, so equality and hashing for this kind depend only on the awaiter instance.
			/// </summary>
			internal ClearQueue(TaskCompletionSource<Unit> _awaiterTsc) : base(3) => awaiterTsc = _awaiterTsc;
		}
	}
}
