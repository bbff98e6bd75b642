/*
 * Lets XAML bindings read and write settings of a ZDK_NET AudioEndpointControl, with the converter
 * parameter string naming which setting. Convert receives the control, stores it in a field and
 * returns one of its values. ConvertBack writes the edited value into that stored control, so
 * Convert must have run first. Any exception in either direction is swallowed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Belnolia.Client.Softphone
{
    public class AudioEndpointControlConverter : IValueConverter
    {
        /// <summary>
        /// Holds whichever control the most recent Convert call received, and ConvertBack acts on
        /// it.
        /// </summary>
        private ZDK_NET.AudioEndpointControl m_AudioEndpointControl;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                m_AudioEndpointControl = value as ZDK_NET.AudioEndpointControl;
                if (value != null)
                {
                        if (parameter != null)
                        {
                            // Device settings are exposed by their Name string. The two gain
                            // settings return the control's own mode and gain values.
                            if (parameter.Equals("CurrentOutputDevice"))
                                return m_AudioEndpointControl.GetCurrentOutputDevice().Name;
                            else
                                if (parameter.Equals("CurrentInputDevice"))
                                    return m_AudioEndpointControl.GetCurrentInputDevice().Name;
                                else
                                    if (parameter.Equals("AutomaticGain"))
                                        return m_AudioEndpointControl.GetAutomaticGainControlMode();
                                    else
                                        if (parameter.Equals("AutomaticGainAdditionalGain"))
                                            return m_AudioEndpointControl.GetAutomaticGainControlGain();
                        }
                }
            }catch{}
            
            // Returned for an unknown or null parameter, a null value, or any exception thrown
            // during the lookup.
            return null;
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try{
                  // With no control cached yet, nothing is written and null is returned.
                  if (m_AudioEndpointControl != null)
                  {
                        if (parameter != null)
                        {
                            if (parameter.Equals("CurrentOutputDevice"))
                                m_AudioEndpointControl.SetCurrentOutputDevice(m_AudioEndpointControl.GetDeviceByName(value as string));
                            else
                                if (parameter.Equals("CurrentInputDevice"))
                                    m_AudioEndpointControl.SetCurrentInputDevice(m_AudioEndpointControl.GetDeviceByName(value as string));
                                else
                                    if (parameter.Equals("AutomaticGain"))
                                        m_AudioEndpointControl.SetAutomaticGainControlMode((ZDK_NET.AutomaticGainControlType)value, m_AudioEndpointControl.GetAutomaticGainControlGain());
                                    else
                                        if (parameter.Equals("AutomaticGainAdditionalGain"))
                                            m_AudioEndpointControl.SetAutomaticGainControlMode(m_AudioEndpointControl.GetAutomaticGainControlMode(), (float)(double)value);
                        }
                  }
            }catch{}

            // The target gets the control object itself, not the edited value.
            return m_AudioEndpointControl;
        }

    
    }
}
