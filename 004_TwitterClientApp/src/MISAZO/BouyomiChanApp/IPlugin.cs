/*
 * Plugin contract: name, version, caption and settings form data, plus Begin and End lifecycle
 * calls.
 */
using System;

namespace MISAZO.BouyomiChanApp
{
  public interface IPlugin
  {
    string Name { get; }

    string Version { get; }

    string Caption { get; }

    MISAZO.XmlSerializerSetting.ISettingFormData SettingFormData { get; }

    void Begin();

    void End();
  }
}
