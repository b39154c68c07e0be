// Temporary (helper h3): lets WebNicoLive.cs's using lines compile until the branch that defines these namespaces (issue 2) is merged; delete then.
namespace MISAZO.XmlSerializerSetting { }
namespace MISAZO.BouyomiChanApp { }
