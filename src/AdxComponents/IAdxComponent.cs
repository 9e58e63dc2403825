using System.Xml;

namespace BeldeLix.Console.AdxComponents
{
    public enum CAdxComponentStatus
    {
        IDLE,
        UPDATE
    }

    /// <summary>
    /// One component of a solution: the &lt;module name type family&gt; document whose child elements
    /// are its parameters.
    /// </summary>
    public interface IAdxComponent
    {
        string Name { get; }
        string ServerName { get; }
        string Type { get; }
        string Family { get; }
        CAdxComponentStatus Status { get; set; }
        bool ContainsKey(string key);
        void SetOrAdd(string key, string value);
        string GetStringValue(string key);
        bool GetBoolValue(string key);
        void FromXml(XmlDocument xml);
        XmlDocument ToXml();
    }
}
