namespace TestGadget.Properties {
    public class Settings : global::System.Configuration.ApplicationSettingsBase {
#pragma warning disable 0109
#nullable enable
        private static global::TestGadget.Properties.Settings? m_Value;
        public static Settings Value 
        {
            get 
            {
                if (m_Value == null)
                    lock (m_SyncObject)
                        if (m_Value == null) // This must be checked again, since another thread might have created it.
                            m_Value = new global::TestGadget.Properties.Settings();
    
                return m_Value;
            }
        }
#nullable disable
#pragma warning restore 0109

        public Settings() {
        }

        private static object m_SyncObject = new object();
    }
}
