namespace DEXiEvalNet.Properties {
    
    
    internal class Settings : global::System.Configuration.ApplicationSettingsBase {
        private static object fDefaultInstance;
        public static object Default
        {
            get
            {
                if (fDefaultInstance == null)
                {
                    fDefaultInstance = global::System.Configuration.SettingsBase.Synchronized(new Settings());
                }

                return fDefaultInstance;
            }
        }

        public Settings(global::System.ComponentModel.IComponent owner, string settingsKey) : base(owner, settingsKey)
        {
        }

        public Settings(string settingsKey) : base(settingsKey)
        {
        }

        public Settings(global::System.ComponentModel.IComponent owner) : base(owner)
        {
        }

        public Settings() : base()
        {
        }
    }
}
