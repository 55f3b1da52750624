/*
 * Checks finer rules of the form data jobs with the helpers of FormDataJobTests, imported
 * statically. One test covers how field filters pick fields within the forms they list. Another
 * covers how formfieldchanges continues from its stored position over two runs on one AgentRun.
 * The last covers which change rows the pivotformchanges columns pick up, with and without
 * ignoreapplicationid. Each test seeds state, runs one agent and compares rows read back from
 * forms.sqlite.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static JalneRex.Tests.FormDataJobTests;

namespace JalneRex.Tests
{
    /// <summary>
    /// The rules the form data jobs rest on: field filters and the forms they apply to, the position
    /// kept between form change exports, and the columns of the form changes pivot.
    /// </summary>
    public class FormDataRuleTests
    {
        [Fact]
        public void FieldFiltersKeepAnOrRuleMatchThatPassesEveryAndRuleOfTheListedFormsOnly()
        {
            using (var api = new LiveApiServer())
            {
                // Form F1 of I1 gets fields a1, a2, b1 and c1. A second form F2 with its own a1 is
                // added to the same instance.
                api.Call("POST", "/api/instances", "id=I1&dataid=F1&a1=x&a2=y&b1=z&c1=x");
                api.Call("POST", "/api/instances/I1/objects", "dataid=F2&a1=w");
                // Two or rules (Name starts with a, Name equals b1, scope written in different
                // case) and one and rule (Value not y). a1=x and b1=z pass. a2=y matches an or
                // rule but fails the and rule. c1 matches no or rule.
                var filters = "[{\"Name\":\"Name\",\"Operator\":\"StartsWith\",\"Value\":\"a\",\"Scope\":\"or\"},{\"Name\":\"Name\",\"Operator\":\"equal\",\"Value\":\"b1\",\"Scope\":\"OR\"}," +
                    "{\"Name\":\"Value\",\"Operator\":\"notequal\",\"Value\":\"y\",\"Scope\":\"and\"}]";
                // The filters cover only the listed form F1, so F2's a1 is left out of Filtered.
                // The query without Forms stores all five fields of both forms in Every.
                using (var run = Run(api, Bali("formfielddata", "Filtered", "{\"InstanceId\":\"I1\",\"Forms\":[{\"DataId\":\"F1\",\"FieldFilters\":" + filters + "}]}", "f") +
                    Bali("formfielddata", "Every", "{\"InstanceId\":\"I1\"}", "all")))
                {
                    Assert.Equal(new[] { "F1|a1|x", "F1|b1|z" }, Rows(run, "select DataId, Name, Value from Filtered order by Name"));
                    Assert.Equal(5, Rows(run, "select * from Every").Count);
                }
            }
        }

        [Fact]
        public void FormChangesExportGoesOnFromTheLastPositionStoredForItsApplicationsAndForms()
        {
            using (var api = new LiveApiServer())
            using (var run = new AgentRun(null))
            {
                // 150 fields make 150 changes for A1/F1 in the first instance.
                var fields = string.Join("&", Enumerable.Range(0, 150).Select(i => "f" + i + "=" + i));
                var formId = JObject.Parse(api.Call("POST", "/api/instances", "app=A1&dataid=F1&" + fields))["Items"][0]["Id"].ToString();
                // These two instances differ in application or form, so their changes must not be
                // exported, though they still take change ids.
                api.Call("POST", "/api/instances", "app=A2&dataid=F1&other=app");
                api.Call("POST", "/api/instances", "app=A1&dataid=F2&other=form");
                var query = Bali("formfieldchanges", "Changes", "{\"ApplicationIds\":[\"A1\"],\"FormFieldDataIds\":[\"F1\"]}");

                Run(api, query, run);
                Assert.Contains("The query returned 150 rows.", run.Log);
                // After the first run the stored position is 150, the last exported id.
                Assert.Equal(new[] { "150" }, Rows(run, "select Value from Changes_Meta"));

                // The new change gets id 153: 150 for the first instance, then 151 and 152 for the
                // two other instances. Only this one matches, so the second run exports one row.
                api.Call("POST", "/api/objects/" + formId + "/fields", "f7=seven");
                Run(api, query, run);
                Assert.Contains("The query returned 1 rows.", run.Log);
                Assert.Equal(new[] { "153|f7|seven" }, Rows(run, "select Id, DataFormFieldName, Value from Changes where Id > 150"));
                // The position moves on to 153.
                Assert.Equal(new[] { "153" }, Rows(run, "select Value from Changes_Meta"));
            }
        }

        [Fact]
        public void PivotFormChangesFillsOnlyTheConfiguredColumnsOfTheirFormAndApplication()
        {
            using (var run = new AgentRun(null))
            {
                // Change 2 is in form F2, change 3 is a field no column names, and change 4
                // belongs to application A2 and instance I2.
                Rows(run, "create table Changes (Id integer, ApplicationId, InstanceId, DataFormDataId, DataFormFieldName, Value);" +
                    "insert into Changes values (1,'A1','I1','F1','color','red'), (2,'A1','I1','F2','color','blue'), (3,'A1','I1','F1','note','n'), (4,'A2','I2','F1','color','pink')");
                // Colour asks for application a1 in lower case while the rows hold A1. Colour2
                // gives no ApplicationId, and note is configured nowhere, so it never becomes a
                // column.
                var columns = "{\"Columns\":[{\"Name\":\"Colour\",\"ApplicationId\":\"a1\",\"DataFormDataId\":\"F1\",\"DataFormFieldName\":\"color\"}," +
                    "{\"Name\":\"Colour2\",\"DataFormDataId\":\"F2\",\"DataFormFieldName\":\"color\"}]}";
                Run(null, "<query id=\"changes\" datasource=\"db\">select * from Changes</query>" +
                    "<pivotformchanges id=\"byapp\" queryid=\"changes\" targettablename=\"T\">" + columns + "</pivotformchanges>" +
                    "<pivotformchanges id=\"anyapp\" queryid=\"changes\" targettablename=\"T\" ignoreapplicationid=\"true\">" + columns + "</pivotformchanges>" +
                    "<dumpquery id=\"ByApp\" queryid=\"byapp\" format=\"sqlite\" datasource=\"db\"></dumpquery><dumpquery id=\"AnyApp\" queryid=\"anyapp\" format=\"sqlite\" datasource=\"db\"></dumpquery>", run);
                // With applications compared, I2's pink belongs to A2 and yields no row. I1 still
                // gets red, so a1 is expected to match A1, and blue fills Colour2.
                Assert.Equal(new[] { "I1|red|blue" }, Rows(run, "select * from ByApp"));
                // With ignoreapplicationid, I2's pink fills Colour too, while its Colour2 stays
                // empty.
                Assert.Equal(new[] { "I1|red|blue", "I2|pink|" }, Rows(run, "select * from AnyApp order by 1"));
            }
        }
    }
}
