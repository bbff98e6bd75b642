/*
 * Code-behind for an audio configuration window that exposes bindable data for its XAML. It holds
 * an audio endpoint control, the input and output device lists and minimum levels, all set from
 * outside and announced through PropertyChanged. It also holds fixed lists that pair gain-control
 * and echo-cancellation enum values with translated display labels. OK and Cancel close the
 * window, and only OK sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ZDK_NET;

namespace Belnolia.Client.Softphone
{
    /// <summary>
    /// Interaction logic for ConfigurationDialog.xaml
    /// </summary>
    public partial class ConfigurationDialog : Window, INotifyPropertyChanged
    {
        private AudioEndpointControl m_AudioEndpointControl = null;
        /// <summary>
        /// The setter raises PropertyChanged so bindings, including those using the endpoint
        /// converter, re-read the control when it is replaced.
        /// </summary>
        public AudioEndpointControl AudioEndpointControl
        {
            get { return m_AudioEndpointControl; }
            set { m_AudioEndpointControl = value; FirePropertyChanged("AudioEndpointControl"); }
        }

        /// <summary>
        /// A single context shared by every instance. As a static field it is initialised before
        /// the instance field initialisers below call Translate.
        /// </summary>
        private static TranslationContext TranslationContext = new TranslationContext("TaltaNoConfigDialog");

        private static string Translate(string text)
        {
            return TranslationContext.Translate(text);
        }

        /// <summary>
        /// Each pair couples an enum value with its translated label, so a list control can show
        /// the text and bind the value. Labels are translated once, when the instance is created.
        /// </summary>
        private List<Tuple<AutomaticGainControlType, string>> m_AutomaticGainOptions =
            new List<Tuple<AutomaticGainControlType, string>>() {  new Tuple<AutomaticGainControlType, string>(AutomaticGainControlType.Off, Translate("Off")),
                                                                                    new Tuple<AutomaticGainControlType, string>(AutomaticGainControlType.SoftwareAnalog, Translate("SoftwareAnalog")),
                                                                                    new Tuple<AutomaticGainControlType, string>(AutomaticGainControlType.SoftwareDigitalV1, Translate("SoftwareDigitalV1")),
                                                                                    new Tuple<AutomaticGainControlType, string>(AutomaticGainControlType.SoftwareDigitalV2, Translate("SoftwareDigitalV2")),
                                                                                    new Tuple<AutomaticGainControlType, string>(AutomaticGainControlType.SoftwareHybrid, Translate("SoftwareHybrid")),
                                                                                    new Tuple<AutomaticGainControlType, string>(AutomaticGainControlType.Hardware, Translate("Hardware"))};

        public List<Tuple<AutomaticGainControlType, string>> AutomaticGainOptions
        {
            get { return m_AutomaticGainOptions; }
        }

        /// <summary>
        /// Built the same way as the gain options, with three echo-cancellation choices.
        /// </summary>
        private List<Tuple<EchoCancellationType, string>> m_EchoCancellationTypes =
            new List<Tuple<EchoCancellationType, string>>() {   new Tuple<EchoCancellationType, string>(EchoCancellationType.Off, Translate("Off")),
                                                                                new Tuple<EchoCancellationType, string>(EchoCancellationType.Software, Translate("Software")),
                                                                                new Tuple<EchoCancellationType, string>(EchoCancellationType.Hardware, Translate("Hardware"))
            };
        public List<Tuple<EchoCancellationType, string>> EchoCancellationTypes
        {
            get { return m_EchoCancellationTypes; }
        }

        /// <summary>
        /// Stays null until the owner assigns a list. Assigning a new list raises a change
        /// notification; changing the existing list's items does not.
        /// </summary>
        private List<Tuple<string, string>> m_OutputDevices = null;
        public List<Tuple<string, string>> OutputDevices
        {
            get { return m_OutputDevices; }
            set { m_OutputDevices = value; FirePropertyChanged("OutputDevices"); }
        }

        private List<Tuple<string, string>> m_InputDevices = null;
        public List<Tuple<string, string>> InputDevices
        {
            get { return m_InputDevices; }
            set { m_InputDevices = value; FirePropertyChanged("InputDevices"); }
        }

        /// <summary>
        /// Set from outside, and each set raises a change notification for bindings.
        /// </summary>
        private double m_MinOutputLevel;
        public double MinOutputLevel
        {
            get { return m_MinOutputLevel; }
            set { m_MinOutputLevel = value; FirePropertyChanged("MinOutputLevel"); }
        }

        private double m_MinInputLevel;
        public double MinInputLevel
        {
            get { return m_MinInputLevel; }
            set { m_MinInputLevel = value; FirePropertyChanged("MinInputLevel"); }
        }

        public ConfigurationDialog()
        {
            // Chosen from the current culture before InitializeComponent, so the XAML content is
            // laid out in that direction from the start.
            if (System.Globalization.CultureInfo.CurrentCulture.TextInfo.IsRightToLeft)
                FlowDirection = System.Windows.FlowDirection.RightToLeft;
            else
                FlowDirection = System.Windows.FlowDirection.LeftToRight;

            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Becomes the value ShowDialog returns to the caller, marking the settings as
            // accepted.
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is left unset, so ShowDialog returns false.
            Close();
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Skips raising when nobody is subscribed, which avoids a null delegate call.
        /// </summary>
        private void FirePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion


    }
}
