/*
 * Exercises HistoryManager on a new database file in the temp directory. It writes three entries
 * for two doctors, then uses Find by doctor, day range and operation type. It then checks Delete
 * by type with a day count, and Vacuum.
 */
using System;
using System.IO;
using System.Linq;
using CalreMex;
using Xunit;

namespace CalreMex.Tests
{
	public class HistoryManagerTests
	{
		[Fact]
		public void ScriveTrovaCancellaECompatta()
		{
			string db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
			HistoryManager storia = new HistoryManager(db);
			storia.Write("MEDICO1", "PAZ1", "NRE", "req1", "res1");
			storia.Write("MEDICO1", "PAZ2", "ANAGRAFICA", "req2", "res2");
			storia.Write("MEDICO2", "PAZ3", "NRE", "req3", "res3");

			HistoryEntry voce = storia.Find("MEDICO1", DateTime.Today, DateTime.Today, "NRE").Single();
			Assert.Equal(new[] { "PAZ1", "req1", "res1" }, new[] { voce.CfPaziente, voce.Request, voce.Response });
			// An empty tipo matches any operation; the last day counts up to 23:59:59.
			Assert.Equal(2, storia.Find("MEDICO1", DateTime.Today.AddDays(-3), DateTime.Today, "").Count);
			Assert.Empty(storia.Find("MEDICO1", DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1), ""));

			// With 1, today's NRE entry for MEDICO2 survives, even when read after Vacuum through
			// a second HistoryManager on the same file. With 0 it is gone. A null tipo in Find
			// matches like an empty one.
			storia.Delete("NRE", 1);
			storia.Vacuum();
			Assert.Single(new HistoryManager(db).Find("MEDICO2", DateTime.Today, DateTime.Today, null));
			storia.Delete("NRE", 0);
			Assert.Empty(storia.Find("MEDICO2", DateTime.Today, DateTime.Today, null));
		}
	}
}
