// Stand-in for the controller firmware's subscription service: subscriptions of the variables the
// data access service knows (a variable is known once it has a value there). A subscribed
// subscription samples its variables every sampleRate ms; a recording subscription keeps its last
// recordCount samples (time stamp first) until ReadRecords takes them. An unknown subscription or
// variable gives its error code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evlarel.Plc.Gds.Services;

namespace DeviceStub
{
    /// <summary>
    /// Each subscription is kept in one dictionary under ids counted up from 1, and every call
    /// reaches it through With, under that dictionary's lock, which TakeSample also takes on each
    /// timer tick. Subscribe takes one sample at once, so values can be read right away.
    /// Unsubscribe clears the timer, which makes later ticks do nothing and makes the value reads
    /// answer NotSubscribed.
    /// </summary>
    public class SubscriptionService : ISubscriptionService
    {
        public const DataAccessError UnknownSubscription = (DataAccessError)1, UnknownVariable = (DataAccessError)2, NotSubscribed = (DataAccessError)3;

        private class Subscription
        {
            public ushort RecordCount;
            public readonly List<string> Variables = new List<string>();
            public Timer Timer;
            public object[] Sample;
            public readonly Queue<object[]> Records = new Queue<object[]>();
        }

        private readonly Dictionary<uint, Subscription> subscriptions = new Dictionary<uint, Subscription>();
        private uint lastId;

        private static ReadItem[] Read(IEnumerable<string> names) { return Device.Service<IDataAccessService>().Read(names.ToArray()); }

        private uint Create(Subscription s) { lock (subscriptions) { subscriptions[++lastId] = s; return lastId; } }

        public uint CreateSubscription(SubscriptionKind kind) { return Create(new Subscription()); }

        public uint CreateRecordingSubscription(ushort recordCount) { return Create(new Subscription { RecordCount = recordCount }); }

        private DataAccessError With(uint id, Func<Subscription, DataAccessError> action)
        {
            lock (subscriptions) return subscriptions.TryGetValue(id, out Subscription s) ? action(s) : UnknownSubscription;
        }

        public DataAccessError AddVariable(uint subscriptionId, string variableName)
        {
            return With(subscriptionId, s =>
            {
                ReadItem item = Read(new[] { variableName })[0];
                if (item.Error != DataAccessError.None || item.Value == null) return UnknownVariable;
                s.Variables.Add(variableName);
                return DataAccessError.None;
            });
        }

        public DataAccessError[] AddVariables(uint subscriptionId, string[] variableNames) { return variableNames.Select(n => AddVariable(subscriptionId, n)).ToArray(); }

        public DataAccessError RemoveVariable(uint subscriptionId, string variableName)
        {
            return With(subscriptionId, s => s.Variables.Remove(variableName) ? DataAccessError.None : UnknownVariable);
        }

        /// <summary>Takes a sample of the subscription's variables: the time stamp, then their values.</summary>
        private void TakeSample(Subscription s)
        {
            lock (subscriptions)
            {
                if (s.Timer == null) return;
                s.Sample = new object[] { DateTime.UtcNow }.Concat(Read(s.Variables).Select(r => r.Value)).ToArray();
                if (s.RecordCount == 0) return;
                s.Records.Enqueue(s.Sample);
                while (s.Records.Count > s.RecordCount) s.Records.Dequeue();
            }
        }

        public DataAccessError Subscribe(uint subscriptionId, ulong sampleRate)
        {
            return With(subscriptionId, s =>
            {
                s.Timer?.Dispose();
                s.Timer = new Timer(_ => TakeSample(s), null, (long)sampleRate, (long)sampleRate);
                TakeSample(s);
                return DataAccessError.None;
            });
        }

        public DataAccessError Resubscribe(uint subscriptionId, ulong sampleRate) { return Subscribe(subscriptionId, sampleRate); }

        public DataAccessError Unsubscribe(uint subscriptionId)
        {
            return With(subscriptionId, s =>
            {
                s.Timer?.Dispose();
                s.Timer = null;
                return DataAccessError.None;
            });
        }

        public DataAccessError DeleteSubscription(uint subscriptionId)
        {
            DataAccessError error = Unsubscribe(subscriptionId);
            lock (subscriptions) subscriptions.Remove(subscriptionId);
            return error;
        }

        private static VariableInfo[] Infos(Subscription s)
        {
            return s.Variables.Zip(Read(s.Variables), (n, r) => new VariableInfo { Name = n, Type = (int)Convert.GetTypeCode(r.Value) }).ToArray();
        }

        private static VariableInfo[] TimeStampedInfos(Subscription s)
        {
            return new[] { new VariableInfo { Name = "TimeStamp", Type = (int)TypeCode.DateTime } }.Concat(Infos(s)).ToArray();
        }

        public DataAccessError GetVariableInfos(uint subscriptionId, out VariableInfo[] variableInfo)
        {
            VariableInfo[] infos = null;
            DataAccessError error = With(subscriptionId, s => { infos = Infos(s); return DataAccessError.None; });
            variableInfo = infos;
            return error;
        }

        public DataAccessError GetTimeStampedVariableInfos(uint subscriptionId, out VariableInfo[] variableInfo)
        {
            VariableInfo[] infos = null;
            DataAccessError error = With(subscriptionId, s => { infos = TimeStampedInfos(s); return DataAccessError.None; });
            variableInfo = infos;
            return error;
        }

        /// <summary>The layout of the records: one, as the records all have it.</summary>
        public DataAccessError GetRecordInfos(uint subscriptionId, out VariableInfo[][] recordInfos)
        {
            VariableInfo[][] infos = null;
            DataAccessError error = With(subscriptionId, s => { infos = new[] { TimeStampedInfos(s) }; return DataAccessError.None; });
            recordInfos = infos;
            return error;
        }

        public DataAccessError ReadValues(uint subscriptionId, out object[] values)
        {
            DataAccessError error = ReadTimeStampedValues(subscriptionId, out values);
            values = values?.Skip(1).ToArray();
            return error;
        }

        public DataAccessError ReadTimeStampedValues(uint subscriptionId, out object[] values)
        {
            object[] sample = null;
            DataAccessError error = With(subscriptionId, s => { sample = s.Sample; return s.Timer == null ? NotSubscribed : DataAccessError.None; });
            values = error == DataAccessError.None ? sample : null;
            return error;
        }

        public DataAccessError ReadRecords(uint subscriptionId, ushort count, out object[] records)
        {
            List<object[]> taken = new List<object[]>();
            DataAccessError error = With(subscriptionId, s =>
            {
                while (taken.Count < count && s.Records.Count > 0) taken.Add(s.Records.Dequeue());
                return DataAccessError.None;
            });
            records = error == DataAccessError.None ? taken.ToArray() : null;
            return error;
        }
    }
}
