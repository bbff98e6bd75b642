using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.UI;

namespace ZalriRex.SipServer
{
    public delegate void ResourceModifiedDelegate(ResourceSettings resource);

    /// <summary>
    /// Holds one ResourceSettings per admin id, guarded by a reader-writer lock; readers take a
    /// snapshot array so matching runs outside the lock.
    /// </summary>
    public class ResourceSettingsContainer
    {
        private const string CompInterfaces = "98F82EF2-3D37-43A0-B826-402511E6CEE2";
        private const string CompGetByKey = "92255A20-03B0-4C8F-855C-27F4C5D29207";
        private const string CompResourceAdd = "32265D7B-6D3B-406D-940B-FB17EB1AAAE0";
        private const string CompResourceChanged = "12014634-8BAB-4D78-BBA2-AC2CF873A577";
        private const string CompResourceDeleted = "BC534D1C-19FD-4D91-ADE8-0F0377DCA13C";
        private const string CompPhoneAdded = "9239E865-840F-42F5-A560-6F460F6D21E6";
        private const string CompPhoneChanged = "8467EF4F-1FA0-45C2-B859-20658AF9FE0E";
        private const string CompPhoneDeleted = "708BE62C-55BE-4A3C-8939-76739A65FE15";
        private const string CompLocation = "72583488-E54C-4744-A473-4D263C3740B0";
        private const string CompKey = "424F9024-8428-49AF-B2E3-89B9199AEE0B";

        private const string ClassName = "ZalriRex.SipServer.ResourceSettingsContainer";

        /// <summary>
        /// Keyed by the admin Id of a phone or resource; phones and resources share this key space,
        /// so a phone and a resource with the same Id replace each other.
        /// </summary>
        private SortedList<string, ResourceSettings> m_Resources = new SortedList<string, ResourceSettings>();
        private ReaderWriterLock m_SyncObject = new ReaderWriterLock();

        public ResourceSettingsContainer()
        {
        }

        /// <summary>
        /// Returns a copy of the values taken under the read lock; later adds or removes do not
        /// change the returned array.
        /// </summary>
        public ResourceSettings[] GetResourcesSettings()
        {
            ResourceSettings[] settings = null;
            UACore.LockRead(m_SyncObject, CompInterfaces, ClassName);
            try
            {
                settings = new ResourceSettings[m_Resources.Count];
                m_Resources.Values.CopyTo(settings, 0);
            }
            finally
            {
                UACore.UnlockRead(m_SyncObject, CompInterfaces);
            }
            return settings;
        }
        /// <summary>
        /// Throws KeyNotFoundException when the id is absent, and ArgumentNullException for a null
        /// id; callers must check or catch.
        /// </summary>
        public ResourceSettings GetResourceSettingsByKey(string id)
        {
            UACore.LockRead(m_SyncObject, CompGetByKey, ClassName);
            try
            {
                return m_Resources[id];
            }
            finally
            {
                UACore.UnlockRead(m_SyncObject, CompGetByKey);
            }
        }
        /// <summary>
        /// A resource with State zero or below counts as removed, so an add of an inactive resource
        /// deletes any existing entry instead.
        /// </summary>
        public void ResourceAdded(ZalriRex.Admin.Resource res)
        {
            if (res.State <= 0)
            {
                ResourceDeleted(res);
                return;
            }
            ResourceSettings settingsCopy = null;
            UACore.LockWrite(m_SyncObject, CompResourceAdd, ClassName);
            try
            {
                // A new settings object is built on every add, so event handlers never see an
                // instance that another update later mutates in place.
                settingsCopy = new ResourceSettings(res);                
                if (m_Resources.ContainsKey(res.Id))
                    m_Resources[res.Id] = settingsCopy;
                else
                    m_Resources.Add(res.Id, settingsCopy);                   
            }
            finally
            {
                UACore.UnlockWrite(m_SyncObject, CompResourceAdd);
            }
            // The event is raised after the write lock is released, so a handler may call back
            // into this container without deadlocking on the lock.
            if (ResourceModified != null && settingsCopy != null) ResourceModified(settingsCopy);
        }
        /// <summary>
        /// Same rule as ResourceAdded: State zero or below deletes, otherwise the entry is created
        /// or replaced, so a change for an unknown id acts as an add.
        /// </summary>
        public void ResourceChanged(ZalriRex.Admin.Resource res)
        {
            if (res.State <= 0)
            {
                ResourceDeleted(res);
                return;
            }
            ResourceSettings settingsCopy = null;
            UACore.LockWrite(m_SyncObject, CompResourceChanged, ClassName);
            try
            {
                settingsCopy = new ResourceSettings(res);
                if (m_Resources.ContainsKey(res.Id))
                    m_Resources[res.Id] = settingsCopy;
                else
                    m_Resources.Add(res.Id, settingsCopy);
            }
            finally
            {
                UACore.UnlockWrite(m_SyncObject, CompResourceChanged);
            }
            if (ResourceModified != null && settingsCopy != null) ResourceModified(settingsCopy);
        }
        /// <summary>
        /// No ResourceModified event is raised on deletion; removing an absent id does nothing.
        /// </summary>
        public void ResourceDeleted(ZalriRex.Admin.Resource res)
        {
            UACore.LockWrite(m_SyncObject, CompResourceDeleted, ClassName);
            try
            {
                if (m_Resources.ContainsKey(res.Id))
                    m_Resources.Remove(res.Id);
            }
            finally
            {
                UACore.UnlockWrite(m_SyncObject, CompResourceDeleted);
            }
        }
        /// <summary>
        /// Phones carry no State check, unlike resources, so every add stores the phone.
        /// </summary>
        public void PhoneAdded(ZalriRex.Admin.Phone phone)
        {
            ResourceSettings settingsCopy = null;
            UACore.LockWrite(m_SyncObject, CompPhoneAdded, ClassName);
            try
            {
                settingsCopy = new ResourceSettings(phone);
                if (m_Resources.ContainsKey(phone.Id))
                    m_Resources[phone.Id] = settingsCopy;
                else
                    m_Resources.Add(phone.Id, settingsCopy);
            }
            finally
            {
                UACore.UnlockWrite(m_SyncObject, CompPhoneAdded);
            }
            if (ResourceModified != null && settingsCopy != null) ResourceModified(settingsCopy);
        }
        /// <summary>
        /// A change for an unknown phone id adds it, so add and change events may arrive in either
        /// order.
        /// </summary>
        public void PhoneChanged(ZalriRex.Admin.Phone phone)
        {
            ResourceSettings settingsCopy = null;
            UACore.LockWrite(m_SyncObject, CompPhoneChanged, ClassName);
            try
            {
                settingsCopy = new ResourceSettings(phone);
                if (m_Resources.ContainsKey(phone.Id))
                    m_Resources[phone.Id] = settingsCopy;
                else
                    m_Resources.Add(phone.Id, settingsCopy);
            }
            finally
            {
                UACore.UnlockWrite(m_SyncObject, CompPhoneChanged);
            }
            if (ResourceModified != null && settingsCopy != null) ResourceModified(settingsCopy);
        }
        /// <summary>
        /// Deleting a phone raises no event, matching ResourceDeleted.
        /// </summary>
        public void PhoneDeleted(ZalriRex.Admin.Phone phone)
        {
            UACore.LockWrite(m_SyncObject, CompPhoneDeleted, ClassName);
            try
            {
                if (m_Resources.ContainsKey(phone.Id))
                    m_Resources.Remove(phone.Id);
            }
            finally
            {
                UACore.UnlockWrite(m_SyncObject, CompPhoneDeleted);
            }
        }

        public event ResourceModifiedDelegate ResourceModified;

        /// <summary>
        /// Returns the Location of the first stored entry whose address matches uri, or null when
        /// none does. Order follows the sorted key list, so with several matches the lowest key
        /// wins.
        /// </summary>
        public string GetMatchingLocation(string uri)
        {
            ResourceSettings[] settings = null;
            UACore.LockRead(m_SyncObject, CompLocation, ClassName);
            try
            {
                settings = new ResourceSettings[m_Resources.Count];
                m_Resources.Values.CopyTo(settings, 0);
            }
            finally
            {
                UACore.UnlockRead(m_SyncObject, CompLocation);
            }
            // A null stored Uri becomes empty, and empty never matches, so entries without an
            // address are skipped.
            for (int i = 0; i < settings.Length; i++)
            {
                string currentUri = settings[i].Uri;
                bool hasSipLen3 = false;
                if (currentUri == null) currentUri = string.Empty;
                // The scheme prefix is stripped without regard to case; for example "SIP:600@host"
                // becomes "600@host".
                if (currentUri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                {
                    currentUri = currentUri.Substring(4);
                    hasSipLen3 = true;
                }
                else if (currentUri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
                {
                    currentUri = currentUri.Substring(5);
                    hasSipLen3 = true;
                }
                if (hasSipLen3)
                {
                    // A SIP entry matches only an address containing "@" that ends with the
                    // entry's text, so "sip:host" matches "600@host". EndsWith here is
                    // culture-sensitive and case-sensitive.
                    if (uri.Contains("@"))
                    {
                        if (uri.EndsWith(currentUri) && !string.IsNullOrEmpty(currentUri))
                            return settings[i].Location;
                    }
                    else
                    {
                        // pregunta por sip y el usuario no es un sip, no hay match
                    }
                }
                else
                {
                    // A non-SIP entry, such as a bare extension "600", matches only an address
                    // without "@", and only by exact equality.
                    if (uri.Contains("@"))
                    {
                        // pregunta por algo que es un sip y el match es un tel, no hay match
                    }
                    else
                    {
                        if (uri.Equals(currentUri) && !string.IsNullOrEmpty(currentUri))
                            return settings[i].Location;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Obtiene la llave de recursos en base a un identificador de dispositivo, este es un id trasformado de una id de SIP.
        /// <para>La trasformacion es la siguiente: con una ID de canal tal como "sip:600@host" la trasforma a "600@host"</para>
        /// <para>Se puede usar tambien con tags de telefonos eliminando el "sip:"; para el ejemplo gneria el valor de "600@host"</para>
        /// </summary>
        /// <param name="deviceId">Resource Keyt (Id) a buscar</param>
        /// <param name="priorityToExtension">Si es verdadero tiene prioridad si la direccion tiene extencion "600" en vez de "600@host" que padria ser la misma direccion, si no la tiene prioridad es la llave del recurso "600@host".</param>
        /// <returns>Llave del recurso</returns>
        public string GetResourceSettingsByDeviceId(string deviceId, bool priorityToExtension)
        {
            string retKeyExt = null;
            string retKeyAll = null;
            bool hasSipLen3 = false;
            ResourceSettings[] settings = null;
            UACore.LockRead(m_SyncObject, CompKey, ClassName);
            try
            {
                settings = new ResourceSettings[m_Resources.Count];
                m_Resources.Values.CopyTo(settings, 0);
            }
            finally
            {
                UACore.UnlockRead(m_SyncObject, CompKey);
            }
            // deviceId must not be null. Only the lowercase "sip:" and "sips:" prefixes are
            // stripped here, unlike the case-insensitive check on stored URIs.
            bool hasArr = deviceId.Contains("@");
            string devCompare = deviceId;
            if (deviceId.StartsWith("sip:"))
            {
                devCompare = deviceId.Substring(4);
            }
            else if (deviceId.StartsWith("sips:"))
            {
                devCompare = deviceId.Substring(5);
            }
            //Vamos a ciclar los dispositivos buscando los que tengan la misma direccion del deviceId solitiado
            // en esta ciclo se realiza el calculo si ambos tienen @ directamente buscamos igualdad,
            // si el deviceId tiene arroba y el recurso no, tenemos un beneficio probable
            // mas adelante se explica el porque, si el deviceId NO tiene arroaba y el recuros S tenemos otra posible respuse
            // mis adelante se explica porque
            for (int i = 0; i < settings.Length; i ++)
            {
                string currentUri = settings[i].Uri;
                hasSipLen3 = false;
                if (currentUri == null) currentUri = string.Empty;
                if(currentUri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                {
                    hasSipLen3 = true;
                    currentUri = currentUri.Substring(4);
                }
                else if (currentUri.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
                {
                    hasSipLen3 = true;
                    currentUri = currentUri.Substring(5);
                }
                if (hasSipLen3)
                {
                    if (hasArr)
                    {
                        // For example, a stored "sip:600@host" and a requested "sip:600@host"
                        // return that key as soon as they match.
                        if (currentUri.Contains("@"))
                        {
                            //Buscamos sip:600@host == 600@host
                            if (devCompare.Equals(currentUri) && !string.IsNullOrEmpty(currentUri))
                                return settings[i].Key;
                        }
                        else
                        {
                            //buscamos sip:600@host == host
                            // esto se debe haber agregado para buscar phones en sistemas con IP changles eventuales
                            // estro es un gran beneficio mientairas buscaba por igualdad y no lo encotraba, si no podemos buscar parcialidades por IP
                            // tenemos una buena cobertura
                            if (deviceId.Substring(deviceId.IndexOf("@") + 1).Equals(currentUri) && !string.IsNullOrEmpty(currentUri))
                                retKeyAll = settings[i].Key;
                        }
                    }
                    else
                    {
                       // buscamos sip:600 == 600@host, no se va a buscar por tener una falsa salida
                    }
                }
                else
                {
                    if (hasArr)
                    {                        
                        // For example, "sip:600@host" against a stored "600" compares the text
                        // before the first "@" and records an extension-only match. Without a sip
                        // or sips prefix nothing is compared.
                        if (deviceId.StartsWith("sip:"))
                        {
                            //Para este caso por ejemplo buscamos sip:600@host y el recurso es 600, se compara solo la extension
                            if(devCompare.Substring(0, devCompare.IndexOf("@")).Equals(currentUri))
                                retKeyExt = settings[i].Key;
                        }
                        else if (deviceId.StartsWith("sips:"))
                        {
                            //Para este caso por ejemplo buscamos sips:600@host y el recurso es 600, se compara solo la extension
                            if(devCompare.Substring(0, devCompare.IndexOf("@")).Equals(currentUri))
                                retKeyExt = settings[i].Key;
                        }
                    }
                    else
                    {
                        // el deviceId a buscar es un DeviceID (sin el sip:), por lo que no encuentrda coincidencia si el recurso esta registrado como "sip:xxxx" en vez de "xxxx"
                        if(deviceId.Equals(currentUri) && !string.IsNullOrEmpty(currentUri))
                            return settings[i].Key;
                    }
                }
            }
            // En este punto en caso de de tener dos respuestas (fueron bastaste busquedas) se dtermina
            // cual de las dos debe ser la priodaza
            if (!priorityToExtension)
            {
                //lamo el sistema quiere prioridad por ip completa
                if (retKeyAll != null)
                    return retKeyAll;
                if (retKeyExt != null)
                    return retKeyExt;
            }
            else
            {
                //el sistema quiere prioridad por extendion
                if (retKeyExt != null)
                    return retKeyExt;
                if (retKeyAll != null)
                    return retKeyAll;
            }
            // An empty string, not null, means no match, unlike GetMatchingLocation.
            return string.Empty;
        }
    }
}
