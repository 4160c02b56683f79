// Stands in for the ADODB and ADOX COM libraries (Microsoft ActiveX Data Objects) that part 007 uses to read
// Jet/Sybase column properties. Their OLE DB providers can't be had here, so opening a connection says so.
namespace ADODB
{
    using System;

    public enum ObjectStateEnum
    {
        adStateClosed = 0,
        adStateOpen = 1,
    }

    public class ConnectionClass
    {
        public string ConnectionString { get; set; }

        public int State { get; private set; } = (int)ObjectStateEnum.adStateClosed;

        public void Open(string connectionString, object userId, object password, int options)
        {
            ConnectionString = connectionString;
            throw new NotSupportedException("No OLE DB provider on this machine: " + connectionString);
        }

        public void Close() => State = (int)ObjectStateEnum.adStateClosed;
    }
}

namespace ADOX
{
    using System.Collections.Generic;

    public class CatalogClass
    {
        public object ActiveConnection { get; set; }

        public Tables Tables { get; } = new Tables();
    }

    public class Tables
    {
        private readonly Dictionary<string, Table> tables = new Dictionary<string, Table>();

        public Table this[string name] => tables[name];
    }

    public class Table
    {
        public List<Column> Columns { get; } = new List<Column>();
    }

    public class Column
    {
        public string Name { get; set; }

        public Properties Properties { get; } = new Properties();
    }

    public class Properties
    {
        private readonly Dictionary<string, Property> properties = new Dictionary<string, Property>();

        public Property this[string name] => properties[name];
    }

    public class Property
    {
        public object Value { get; set; }
    }
}
