using Belnolia.Client;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LandaBex
{
    /// <summary>
    /// State of the screen player
    /// State is combination of bit masks
    /// </summary>
    [Flags]
    public enum ScreenPlayerState
    {
        /// <summary>Player is off</summary>
        Off   = 0,

        /// <summary>Player is playing the video record</summary>
        Playing     = 1 << 0,

        /// <summary>Player is playing in full screen mode independently of the main application window</summary>
        FullScreen  = 1 << 1,
    }

    /// <summary>
    /// State of the screen recorder
    /// State is combination of bit masks
    /// </summary>
    [Flags]
    public enum ScreenRecorderState
    {
        /// <summary>Recoder is off</summary>
        Off = 0,

        /// <summary>Recorder is recording the screen</summary>
        Recording = 1 << 0,

        /// <summary>Recorder is recording in full screen mode independently of the main application window</summary>
        FullScreen = 1 << 1,
    }

    /// <summary>Contact state in the screen recording context</summary>
    [Flags]
    public enum RecordingContactState
    {
        /// <summary>
        /// Disconnected is zero, so HasFlag(Disconnected) is always true. Compare with equality
        /// instead.
        /// </summary>
        Disconnected    = 0,
        /// <summary>
        /// Bits combine, e.g. Connected | Visible = 3.
        /// </summary>
        Connected       = 1 << 0,
        /// <summary>
        /// This is a separate bit and nothing here ties it to Connected, so Visible alone (2) is a
        /// representable value.
        /// </summary>
        Visible         = 1 << 1,
    }

    /// <summary>
    /// Delegate type used to notify the client that the screen player has a modified state.
    /// </summary>
    /// <param name="state">New state of the screen player</param>
    public delegate void NotifyScreenPlayerState(ScreenRecorderState state);

    /// <summary>
    /// Delegate type used to notify the client that the screen recorder by the extension has a new state.
    /// </summary>
    /// <param name="state">New state of the screen recorder</param>
    public delegate void NotifyScreenRecorderState(ScreenRecorderState state);

    /// <summary>
    /// Interface between the client and the screen player implemented by an extension.
    /// </summary>
    public interface IScreenPlayer
    {
        /// <summary>
        /// Open a media player with the specified source
        /// </summary>
        /// <param name="source">URI of the streamed source data for the player</param>
        /// <param name="playbackControl">Control to play the media</param>
        /// <returns>True is successful, otherwise false</returns>
        bool Open(Uri source, UserControl playbackControl);

        /// <summary>
        /// Terminates the screen player.
        /// </summary>
        void Close();

        /// <summary>
        /// Raised when the player has a modified state.
        /// </summary>
        event NotifyScreenPlayerState ScreenPlayerStateChanged;
    }

    /// <summary>
    /// Interface between the client and the screen recorder implemented by an extension.
    /// </summary>
    public interface IScreenRecorder
    {
        /// <summary>
        /// Setup a stream for recording a media 
        /// to associate with the current contact.
        /// </summary>
        /// <param name="contactInfo">Instance of the contact information used to start the recording</param>
        /// <param name="scriptControl">Control to assign the record status</param>
        /// <returns>
        /// The URI of the streamed destination data by the recorder, or null if an error occurs
        /// </returns>
        Uri Open(IContactInfo contactInfo, UserControl scriptControl);

        /// <summary>Notify that the screen recording has started.</summary>
        void RecordingStarted(string fileBaseName, int? fileIndex);

        /// <summary>Notify that the screen recording has suspended.</summary>
        void RecordingSuspended();

        /// <summary>Notify that the screen recording is forbidden.</summary>
        void RecordingForbidden();

        /// <summary>Notify that the screen recording has stopped.</summary>
        void RecordingStopped();

        /// <summary>Notify that the contact has changed its state.</summary>
        void ContactStateChanged(RecordingContactState contactState);

        /// <summary>
        /// Terminates the screen recorder.
        /// </summary>
        void Close();

        /// <summary>
        /// Raised when the recorder has a modified state.
        /// </summary>
        event NotifyScreenRecorderState ScreenRecorderStateChanged;
   }
}
