// log4net reads its configuration from the log4net section of the application's Web.config
[assembly: log4net.Config.XmlConfigurator(ConfigFile = "Web.config")]
