// Stand-in for the Em2s field values of time series (spatial grids, vector grids, tables) and their byte encoding.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace FendaVia.Em2s.TimeSeries
{
    public struct Vector2D
    {
        public Vector2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public class SpatialField<T>
    {
        public SpatialField(int columns, int rows)
        {
            Columns = columns;
            Rows = rows;
            Values = new T[columns * rows];
        }

        public int Columns { get; }

        public int Rows { get; }

        public T[] Values { get; set; }

        public T this[int column, int row]
        {
            get => Values[row * Columns + column];
            set => Values[row * Columns + column] = value;
        }
    }

    public class SpatialField : SpatialField<double>
    {
        public SpatialField(int columns, int rows)
            : base(columns, rows)
        {
        }
    }

    public class SpatialVector2DField : SpatialField<Vector2D>
    {
        public SpatialVector2DField(int columns, int rows)
            : base(columns, rows)
        {
        }
    }

    public class TableFieldRow
    {
        public TableFieldRow(double?[] values)
        {
            Values = values;
        }

        public double?[] Values { get; }

        public double? GetDouble(int column) => column < Values.Length ? Values[column] : null;
    }

    public class TableField
    {
        public TableField(IEnumerable<double?[]> rows)
        {
            Rows = rows.Select(r => new TableFieldRow(r)).ToList();
        }

        public IReadOnlyList<TableFieldRow> Rows { get; }
    }
}

namespace FendaVia.Em2s.TimeSeries.Sql
{
    public sealed class SpatialFieldBinarySerializer
    {
        public static SpatialFieldBinarySerializer Instance { get; } = new SpatialFieldBinarySerializer();

        public byte[] Serialize(SpatialField field)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(field.Columns);
                writer.Write(field.Rows);
                foreach (var value in field.Values)
                    writer.Write(value);
            }
            return stream.ToArray();
        }

        public SpatialField Deserialize(byte[] bytes)
        {
            using var reader = new BinaryReader(new MemoryStream(bytes));
            var field = new SpatialField(reader.ReadInt32(), reader.ReadInt32());
            for (var i = 0; i < field.Values.Length; i++)
                field.Values[i] = reader.ReadDouble();
            return field;
        }
    }
}

namespace FendaVia.Em2s
{
    public static class CompressionHelper
    {
        public static byte[] CompressBytes(byte[] bytes)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
                gzip.Write(bytes, 0, bytes.Length);
            return output.ToArray();
        }

        public static byte[] DecompressBytes(byte[] bytes)
        {
            using var input = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var output = new MemoryStream();
            input.CopyTo(output);
            return output.ToArray();
        }
    }
}
