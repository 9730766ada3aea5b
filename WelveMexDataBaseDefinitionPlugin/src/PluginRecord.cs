using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.Linq;
using System.Runtime.Serialization;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;

namespace WelveMex.DataBaseDefinitionPlugin
{
    /// <summary>
    /// The ODBC connection of the group and the variable that holds it while the group's steps run.
    /// </summary>
    [DataContract]
    public class PluginRecord : GroupPluginRecordBase<Plugin>, IVariableParameterPluginRecord
    {
        /// <summary>
        /// Begin and end items around the steps, as the loop group has.
        /// </summary>
        public override GroupType Type => GroupType.Loop;

        private VariableParameter _variableName;

        [DataMember]
        public VariableParameter VariableName
        {
            get => _variableName;
            set => SetProperty(ref _variableName, value);
        }

        private string _dataSourceName;

        [DataMember]
        public string DataSourceName
        {
            get => _dataSourceName;
            set => SetProperty(ref _dataSourceName, value);
        }

        private string _userName;

        [DataMember]
        public string UserName
        {
            get => _userName;
            set => SetProperty(ref _userName, value);
        }

        private string _password;

        [DataMember]
        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        private List<(string Name, string Value)> _parameters;

        /// <summary>
        /// Further connection string keywords, in their order.
        /// </summary>
        [DataMember]
        public List<(string Name, string Value)> Parameters
        {
            get => _parameters ??= new List<(string Name, string Value)>();
            set => SetProperty(ref _parameters, value);
        }

        /// <summary>
        /// The ODBC connection string of the fields; with maskPassword a password is written as an empty "PWD=".
        /// </summary>
        public static string GetConnectionString(string dataSourceName, string userName, string password, (string Name, string Value)[] parameters, bool maskPassword)
        {
            var builder = new DbConnectionStringBuilder(true);
            if (!string.IsNullOrEmpty(dataSourceName)) builder["DSN"] = dataSourceName;
            if (!string.IsNullOrEmpty(userName)) builder["UID"] = userName;
            if (!string.IsNullOrEmpty(password)) builder["PWD"] = maskPassword ? string.Empty : password;
            foreach (var (name, value) in parameters ?? Enumerable.Empty<(string, string)>())
            {
                if (!string.IsNullOrEmpty(name)) builder[name] = value;
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// The keywords and values of an ODBC connection string in their order; null when it is empty or can't be read.
        /// </summary>
        public static OrderedDictionary SplitConnectionString(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString)) return null;
            try
            {
                var builder = new DbConnectionStringBuilder(true) { ConnectionString = connectionString };
                var dictionary = new OrderedDictionary();
                foreach (string key in builder.Keys)
                {
                    dictionary[key] = builder[key];
                }
                return dictionary;
            }
            catch (System.ArgumentException)
            {
                return null;
            }
        }
    }
}
