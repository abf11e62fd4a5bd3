using System;
using System.IO;
using System.Linq;
using System.Text;
using DALECproc;
using DALECproc.Model;
using Xunit;

namespace DALECproc.Tests
{
    public class CalibrationFileTests
    {
        private const string Header = "; FENRIVIO calibration\nFENRIVIO serial number: 0001\nEd spectrometer module: E-12\nLu spectrometer module: U-34\nLsky spectrometer module: S-56\n";

        private static string Pixels(int count)
        {
            return string.Concat(Enumerable.Range(0, count).Select(p => p + "," + (300 + p) + ",2e-6,1.5,0.1,301,3e-6,2.5,0.2,302,4e-6,3.5,0.3\n"));
        }

        private static string Table(int rows)
        {
            return string.Concat(Enumerable.Range(0, rows).Select(i => "d" + i + "," + (i == 0 ? "1,1,1" : "0.1,0.2,0.3") + "\n"));
        }

        private static CalibrationFile Load(string text)
        {
            return CalibrationFile.LoadFrom(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(text))));
        }

        [Fact]
        public void LoadsHeaderFieldsPixelRowsAndTheCoefficientTable()
        {
            var cal = Load(Header + Pixels(256) + "  ; indented comment\n" + Table(9));

            Assert.Equal("0001", cal.SerialNumber);
            Assert.Equal("E-12", cal.EdSpecModule);
            Assert.Equal("U-34", cal.LuSpecModule);
            Assert.Equal("S-56", cal.LskySpecModule);
            Assert.Equal(256, cal.Rows.Count);
            Assert.Equal(255, cal.Rows[255].Pixel);
            Assert.Equal(555, cal.Rows[255].Ed_lambda);
            Assert.Equal(3e-6, cal.Rows[0].b0);
            Assert.Equal(3.5, cal.Rows[0].DeltaT_Lsky);
            Assert.Equal(9, cal.CoefficientRows.Count);
            Assert.Equal(1, cal.CoefficientRows[0].Ed);
            Assert.Equal(0.3, cal.CoefficientRows[8].Lsky);
        }

        [Fact]
        public void ShortRowsAndCutTablesAreErrors()
        {
            Assert.Throws<ParseException>(() => Load(Header + "0,300,2e-6,1.5\n"));
            Assert.Throws<ParseException>(() => Load(Header + Pixels(2) + "\n"));
            Assert.Throws<FormatException>(() => Load(Header + Pixels(2) + Table(5)));
            Assert.Throws<ParseException>(() => Load(Header + Pixels(2) + Table(8) + "d8,0.1,0.2\n"));
        }
    }
}
