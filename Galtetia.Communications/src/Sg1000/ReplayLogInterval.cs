/*
 * Holds one timestamped snapshot of per-channel signal states and renders it as a single log line.
 * A snapshot is built either with freshly numbered channels or from an existing channel list.
 */
using System;
using System.Collections.ObjectModel;
using Galtetia.Communications.Model;
using Peek.Common;

namespace Galtetia.Communications.Sg1000
{
    public class ReplayLogInterval : NotifyPropertyChangedBase
    {
        public ReplayLogInterval() : this(16)
        {
        }

        /// <summary>
        /// Numbers the channels from 1 up to numberOfChannels with ShowWalk set. A count of 0 or
        /// less gives an empty list.
        /// </summary>
        public ReplayLogInterval(int numberOfChannels)
        {
            this.SignalHeads = new ObservableCollection<SignalChannelStatus>();
            for (var i = 1; i <= numberOfChannels; i++)
            {
                var channel = new SignalChannelStatus
                {
                    Channel = i,
                    ShowWalk = true
                };
                this.SignalHeads.Add(channel);
            }
        }

        /// <summary>
        /// Adds the result of Clone(false) for each source channel instead of the source object
        /// itself, keeping the source order.
        /// </summary>
        public ReplayLogInterval(ObservableCollection<SignalChannelStatus> channelsToCopy)
        {
            this.SignalHeads = new ObservableCollection<SignalChannelStatus>();
            foreach (var channel in channelsToCopy)
            {
                this.SignalHeads.Add(channel.Clone(false));
            }
        }
    
        public DateTime Timestamp
        {
            get { return this._timestamp; }
            set { this.SetField(ref this._timestamp, value, nameof(Timestamp)); }
        }

        private DateTime _timestamp;

        public float SecondsInLog { get; set; }

        public ObservableCollection<SignalChannelStatus> SignalHeads
        {
            get { return _signalHeads; }
            set { this.SetField(ref this._signalHeads, value, nameof(SignalHeads)); }
        }

        private ObservableCollection<SignalChannelStatus> _signalHeads;

        /// <summary>
        /// Prints the timestamp to milliseconds, then each channel's state symbol followed by two
        /// spaces, in list order.
        /// </summary>
        public override string ToString()
        {
            string returnLog = $"{this.Timestamp:HH:mm:ss.fff}: ";
            foreach (var channelStatus in this.SignalHeads)
            {
                returnLog += $"{channelStatus.ChannelStateSymbol}  ";
            }

            return returnLog;
        }
    }
}
