/*
 * Runs a one-shot self-check over the layout planner, the demo engine, the JSON parsers, the
 * number formatters and the report builder, all driven from one demo system created at the start.
 * The demo sections use that system and its engine in order: the movement checks advance it, the
 * command checks change its first well, and the report is drawn from the same state. A failing
 * check only records its name, so every check runs unless one throws. The summary is logged and
 * printed, and the method returns 0 when nothing failed and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Obdavel.Scada.Core
{
    public static class SelfTest
    {
        public static int Run()
        {
            var fails = new List<string>();
            // Records only the names of failed checks and never throws or returns early, so later
            // checks still run.
            void Expect(bool cond, string name) { if (!cond) fails.Add(name); }

            // Any exception stops the remaining checks and is recorded as a single failure with
            // its message, so a crash still gives exit code 1.
            try
            {
                var demo = new DemoEngine();
                var sistem = demo.CreateSistem();

                // ── 1) Yerleşim: 2 ana + 3 ayrı
                var lay = SchemaLayout.Plan(sistem.Kuyular, 0);
                Expect(lay.Ana.Count == 2 && lay.Ayri.Count == 3, "yerleşim: 2 ana + 3 ayrı");
                Expect(Math.Abs(lay.Ana[0].Y - 158) < 0.01 && Math.Abs(lay.Ana[1].Y - 322) < 0.01,
                       "yerleşim: ana satır ekseni");
                Expect(Math.Abs(lay.H - 658) < 0.01 && Math.Abs(lay.W - 1600) < 0.01,
                       "yerleşim: 1600 × 658");
                Expect(lay.Ayri.All(a => a.CardX >= 0 && a.CardX + lay.SideCardW <= lay.W),
                       "yerleşim: alt kartlar sığıyor");
                // With the extra width argument, the test expects the total width to grow and
                // every side card to stay inside it, using a looser 0.5 tolerance.
                var wide = SchemaLayout.Plan(sistem.Kuyular, 2.8);
                Expect(Math.Abs(wide.W - 1842.4) < 0.5 && wide.Ayri.All(a => a.CardX + wide.SideCardW <= wide.W),
                       "yerleşim: geniş ekranda esner");

                // ── 2) demo hareket eder
                var t0 = new DateTime(2026, 10, 15, 12, 0, 0);
                demo.Apply(sistem, t0);
                // The first reading is taken after one Apply and compared with the value after a
                // second Apply three simulated seconds later. The 47–50 Hz range is checked on
                // this first reading only.
                var hz1 = sistem.Kuyular[0].Hz;
                demo.Apply(sistem, t0.AddSeconds(3));
                Expect(hz1 is > 47 and < 50, "demo: frekans 47–50 Hz");
                Expect(sistem.Kuyular[0].Hz != hz1, "demo: değerler değişiyor");
                Expect(sistem.Depo.Seviye is >= 0 and <= 100, "demo: depo seviyesi 0–100");
                Expect(sistem.Kuyular.All(k => k.Seviye is >= 0 and <= 100),
                       "demo: kuyu seviyeleri 0–100");

                // ── 3) komut → detayda göz
                var r1 = new DeviceRef(null, 0, "kuyu", true);
                // The mode is switched to manual before the stop command. The result is checked
                // only after a further Apply, on the same system the earlier steps advanced.
                demo.Command(r1, "well_mode", "set_manuel");
                demo.Command(r1, "inverter", "inverter_kapat");
                demo.Apply(sistem, t0.AddSeconds(5));
                Expect(!sistem.Kuyular[0].Calisiyor && sistem.Kuyular[0].Mod == "manuel",
                       "demo: manuel kapat pompayı durdurur");
                var snap1 = demo.Snapshot(sistem, r1, t0);
                Expect(snap1.Ctl.IsManuel && !snap1.Live.Running,
                       "demo: detay manuel/durdu");

                // ── 4) JSON ayrıştırma
                var js = JsonNode.Parse(@"{""kuyular"":[
                  {""n"":1,""ad"":""Kuyu 1"",""istasyon"":""IST-004"",""demo"":false,""anaDepo"":true,""hedef"":""Bağlı depo"",""tanimli"":true,
                   ""href"":""detail-v2.php?id=12&bolum=kuyu"",""deviceId"":12,""online"":true,""calisiyor"":true,""mod"":""otomatik"",""ariza"":false,
                   ""hz"":48.6,""debi"":""41.2"",""akim"":22.4,""seviye"":64,""sonVeri"":""15.10.2026 14:21""},
                  {""n"":2,""ad"":""Kuyu 2"",""istasyon"":""IST-005"",""demo"":true,""anaDepo"":false,""tanimli"":true,""href"":null,""hz"":null}],
                 ""depo"":{""ad"":""Ana Depo"",""istasyon"":""IST-009"",""tanimli"":true,""href"":""detail-v2.php?id=15&bolum=depo"",""online"":false,
                  ""seviye"":null,""klorBitti"":null,""kapiAcik"":true},
                 ""demo"":true,""zaman"":""14:22:05""}")!;
                // The second well sends hz as null and the test expects it to stay null rather
                // than become zero. The first well's debi arrives as a string and must be read as
                // a number.
                var parsed = SistemData.Parse(js);
                Expect(parsed.Kuyular.Count == 2 && parsed.Kuyular[0].DeviceId == 12
                       && parsed.Kuyular[0].Debi is > 41 and < 42, "json: kuyu");
                Expect(parsed.Kuyular[1].AnaDepo == false && parsed.Kuyular[1].Hz == null,
                       "json: anaDepo / null");
                // The depot has no deviceId field, so the expected 15 can only come from the id in
                // its href.
                Expect(parsed.Depo.DeviceId == 15 && parsed.Depo.Seviye == null
                       && parsed.Depo.KapiAcik == true, "json: depo (href'ten id)");

                var detJs = JsonNode.Parse(@"{""ok"":true,""device"":{""id"":12,""name"":""Kuyu 1"",""code"":""IST-004"",""location"":""Sandıklı"",""hasWell"":true,""hasDepot"":false},
                 ""live"":{""freq"":48.6,""running"":true,""fault"":{""active"":true,""label"":""OC"",""detail"":""Aşırı akım""},
                   ""unitStatus"":[{""tip"":""KY1"",""name"":""Kuyu"",""online"":true,""sebekeCubuk"":4,""sebekeLabel"":""4/5"",""lastLabel"":""x"",""lastRel"":""1 dk""}],
                   ""kuyuKapiAcik"":null,""tasma"":""Normal""},
                 ""ctl"":{""wellMode"":""manuel"",""storedCmd"":""ac"",""depotIndex"":0},""perms"":{""edit"":true,""pump"":false}}")!;
                var det = DeviceSnapshot.Parse(detJs);
                // The nested fault object is expected to flatten into FaultActive and FaultLabel,
                // and sebekeCubuk into each unit's Cubuk.
                Expect(det.Device.Id == 12 && det.Live.FaultActive && det.Live.FaultLabel == "OC",
                       "json: canlı arıza");
                Expect(det.Live.Units.Count == 1 && det.Live.Units[0].Cubuk == 4,
                       "json: bağlantı satırı");
                Expect(det.Ctl.IsManuel && det.Perms.Edit && !det.Perms.Pump,
                       "json: kontrol + yetki");

                // ── 5) biçim
                Expect(Fmt.N(48.64, 1) == "48,6", "biçim: ondalık virgül");
                // Expects a comma decimal separator and dot grouping: 1204000 litres divided by
                // 1000 gives 1204 m³, printed as 1.204,0, while 165 stays in litres.
                Expect(Fmt.Litre(165.0) == "165 L" && Fmt.Litre(1204000) == "1.204,0 m³",
                       "biçim: litre / m³");
                // 11520 read as seconds is 3×3600 plus 12×60, hence 3 sa 12 dk.
                Expect(Fmt.Sure(11520) == "3 sa 12 dk", "biçim: süre");

                // ── 6) rapor
                var rep = demo.Report(sistem, 1,
                    DateTime.Today.AddDays(-6), DateTime.Today);
                // The range runs from six days before today through today inclusive, so seven rows
                // are expected; the range follows the machine's current date.
                Expect(rep.Rows.Count == 7 && rep.TotalL > 0, "rapor: 7 gün");
            }
            catch (Exception ex)
            {
                fails.Add("istisna: " + ex.Message);
            }

            string result = fails.Count == 0
                ? "SELF-TEST OK"
                : "SELF-TEST HATA: " + string.Join(" | ", fails);
            Log.Write(result);
            Console.WriteLine(result);   // WinExe'da konsola düşmez — günlük dosyası da var
            return fails.Count == 0 ? 0 : 1;
        }
    }
}
