/*
 * Exercises the risk assessment services: assessments with a script over named dimensions
 * (latitudes), score values with grading texts per dimension, risk ranks with value ranges, and
 * submitted results. Helpers create an assessment with its dimensions, map dimension names to ids,
 * seed the system assessment RPN, and submit a scoring built from an anonymous object's
 * properties. Refusals must be 403 Forbidden, and the message in the error body is compared
 * exactly. RiskRankTests, in the same file, covers ranks alone with its own fixture.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Jalrinix.DeviceManagement
{
    public class RiskAssessmentTests : IClassFixture<DeviceManagementHostFactory>
    {
        private readonly DeviceManagementHostFactory _host;

        public RiskAssessmentTests(DeviceManagementHostFactory host)
        {
            _host = host;
        }

        /// <summary>
        /// userId defaults to null and is passed through to CallAsync. The tests pass another GUID
        /// here to act as a second submitter.
        /// </summary>
        private Task<JsonElement> Call(string service, string method, object body, Guid? userId = null)
            => _host.CallAsync<JsonElement>(service, method, body, userId);

        /// <summary>
        /// Asserts 403 Forbidden, then parses the body and returns error.message. A body without
        /// that shape throws instead of returning.
        /// </summary>
        private async Task<string> RefusalAsync(string service, string method, object body)
        {
            var response = await _host.PostAsync(service, method, body);
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetProperty("message").GetString();
        }

        /// <summary>
        /// The assessment is created first because each dimension needs its RiskAssessmentId.
        /// </summary>
        private async Task<Guid> CreateAssessmentAsync(string name, string script, params string[] latitudes)
        {
            var id = (await Call("RiskAssessment", "Create", new { input = new { Name = name, Script = script } })).GetProperty("id").GetGuid();
            foreach (var latitude in latitudes)
            {
                await Call("RiskLatitude", "Create", new { input = new { Name = latitude, RiskAssessmentId = id } });
            }
            return id;
        }

        /// <summary>
        /// The reply is a bare JSON array. ToDictionary throws on a repeated name, so this helper
        /// relies on dimension names being unique within an assessment.
        /// </summary>
        private async Task<Dictionary<string, Guid>> LatitudesAsync(Guid assessmentId)
            => (await Call("RiskLatitude", "GetListByRiskAssessmentId", new { riskAssessmentId = assessmentId })).EnumerateArray()
                .ToDictionary(x => x.GetProperty("name").GetString(), x => x.GetProperty("id").GetGuid());

        /// <summary>
        /// DataSeed is called with a null body and may run more than once. The system assessment is
        /// then found by the name RPN, and Single fails if there is none or more than one.
        /// </summary>
        private async Task<Guid> SeedAsync()
        {
            await Call("RiskAssessment", "DataSeed", null);
            return (await Call("RiskAssessment", "GetList", null)).EnumerateArray().Single(x => x.GetProperty("name").GetString() == "RPN").GetProperty("id").GetGuid();
        }

        /// <summary>
        /// Each property of the scores object becomes one item: its name picks the dimension id and
        /// its value becomes Scope. For example, new { P = 5, S = 8, D = 6 } gives three items with
        /// Scope 5, 8 and 6 against the P, S and D ids. A property that names no dimension throws
        /// KeyNotFoundException.
        /// </summary>
        private Task<JsonElement> SubmitAsync(Guid assessmentId, Dictionary<string, Guid> latitudes, string businessDataId, object scores, Guid? userId = null)
            => Call("RiskAssessmentResult", "Create", new
            {
                input = new
                {
                    BusinessDataId = businessDataId,
                    BusinessTypeName = "设备评审",
                    RiskAssessmentId = assessmentId,
                    Items = scores.GetType().GetProperties().Select(p => new { RiskLatidudeId = latitudes[p.Name], Scope = p.GetValue(scores) })
                }
            }, userId);

        [Fact]
        public async Task The_system_assessment_is_seeded_once_and_assessments_are_created_renamed_and_deleted()
        {
            var rpn = await SeedAsync();
            // Seeding a second time must still leave exactly one RPN.
            await SeedAsync();
            var list = await Call("RiskAssessment", "GetList", null);
            Assert.Single(list.EnumerateArray(), x => x.GetProperty("name").GetString() == "RPN");
            Assert.True((await Call("RiskAssessment", "Get", new { id = rpn })).GetProperty("isSystem").GetBoolean());
            // The seeded system assessment has three dimensions, D, P and S, sorted here before
            // comparing.
            Assert.Equal(new[] { "D", "P", "S" }, (await LatitudesAsync(rpn)).Keys.Order());
            var ranks = await Call("RiskRank", "GetList", new { input = new { MaxResultCount = 10 } });
            // Seeding also creates three ranks, expected in the order shown.
            Assert.Equal(new[] { "高风险", "中风险", "低风险" }, ranks.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("name").GetString()));

            // HAZOP gets no dimensions; only the assessment's own fields are updated and checked.
            var id = await CreateAssessmentAsync("HAZOP", "[L]*[C]");
            await Call("RiskAssessment", "Update", new { id, input = new { Name = "HAZOP2", DisplayName = "危险与可操作性", Script = "[L]*[C]" } });
            Assert.Equal("危险与可操作性", (await Call("RiskAssessment", "Get", new { id })).GetProperty("displayName").GetString());
            await Call("RiskAssessment", "Delete", new { id });
            Assert.Equal(HttpStatusCode.NotFound, (await _host.PostAsync("RiskAssessment", "Get", new { id })).StatusCode);
        }

        [Fact]
        public async Task Names_are_unique_and_the_system_assessment_refuses_edits()
        {
            var rpn = await SeedAsync();
            var latitudes = await LatitudesAsync(rpn);

            // A duplicate assessment name is refused. So is any update, delete or new dimension on
            // the system assessment, or on its dimensions, each with its own message.
            Assert.Equal("名称已存在", await RefusalAsync("RiskAssessment", "Create", new { input = new { Name = "RPN", Script = "[P]" } }));
            Assert.Equal("系统评估不能修改", await RefusalAsync("RiskAssessment", "Update", new { id = rpn, input = new { Name = "RPN2" } }));
            Assert.Equal("系统评估不能删除", await RefusalAsync("RiskAssessment", "Delete", new { id = rpn }));
            Assert.Equal("系统评估不能新增维度", await RefusalAsync("RiskLatitude", "Create", new { input = new { Name = "X", RiskAssessmentId = rpn } }));
            Assert.Equal("系统评估不能修改", await RefusalAsync("RiskLatitude", "Update", new { id = latitudes["P"], input = new { Name = "O", RiskAssessmentId = rpn } }));
            Assert.Equal("系统评估不能删除", await RefusalAsync("RiskLatitude", "Delete", new { id = latitudes["P"] }));

            var own = await CreateAssessmentAsync("LEC", "[L]*[E]*[C]", "L");
            // A second dimension named L in the same assessment is refused.
            Assert.Equal("名称必须唯一", await RefusalAsync("RiskLatitude", "Create", new { input = new { Name = "L", RiskAssessmentId = own } }));
        }

        [Fact]
        public async Task Renaming_a_dimension_or_an_assessment_reaches_the_results_and_scopes()
        {
            // The result submitted below gets a rank, and seeding puts in place the ranks checked
            // in the first test.
            await SeedAsync();
            var id = await CreateAssessmentAsync("FMEA", "[A]*[B]", "A", "B");
            var latitudes = await LatitudesAsync(id);
            // A score value of 3 is recorded for A before the rename, so its stored dimension name
            // can be checked afterwards.
            await Call("RiskLatitudeScope", "Create", new { input = new { LatitudeId = latitudes["A"], Scope = 3 } });
            await SubmitAsync(id, latitudes, "rename-1", new { A = 3, B = 4 });

            // A is renamed O, and the assessment's script is then changed to use [O].
            await Call("RiskLatitude", "Update", new { id = latitudes["A"], input = new { Name = "O", FullName = "频度", RiskAssessmentId = id } });
            await Call("RiskAssessment", "Update", new { id, input = new { Name = "FMEA2", Script = "[O]*[B]" } });

            Assert.Equal("频度", (await Call("RiskLatitude", "Get", new { id = latitudes["A"] })).GetProperty("fullName").GetString());
            // Both the score entry and the stored result report the new dimension name O, and the
            // result also reports FMEA2. So renames reach records made before them.
            Assert.Equal("O", (await Call("RiskLatitudeScope", "GetList", new { riskLatitudeId = latitudes["A"] }))[0].GetProperty("riskLatitudeName").GetString());
            var result = (await Call("RiskAssessmentResult", "GetResultList", new { input = new { BusinessDataId = "rename-1", RiskLatitudeId = latitudes["A"] } }))[0];
            Assert.Equal("O", result.GetProperty("riskLatidudeName").GetString());
            Assert.Equal("FMEA2", result.GetProperty("riskAssessmentName").GetString());

            // Deleting B leaves O as the only dimension.
            await Call("RiskLatitude", "Delete", new { id = latitudes["B"] });
            Assert.Equal(new[] { "O" }, (await LatitudesAsync(id)).Keys);
        }

        [Fact]
        public async Task Dimension_scores_keep_their_grading_texts()
        {
            // Nothing is seeded here: only dimension scores are exercised, not results.
            var id = await CreateAssessmentAsync("SCOPES", "[Q]", "Q");
            var latitudeId = (await LatitudesAsync(id))["Q"];
            var scopeId = (await Call("RiskLatitudeScope", "Create", new { input = new { LatitudeId = latitudeId, Scope = 1, RiskLatitudeScopeGradings = new[] { "轻微", "一般" } } })).GetProperty("id").GetGuid();
            // A second entry with the same value 1 on one dimension is refused, and so is an
            // update that repeats a grading text.
            Assert.Equal("该维度已有此分值", await RefusalAsync("RiskLatitudeScope", "Create", new { input = new { LatitudeId = latitudeId, Scope = 1 } }));
            Assert.Equal("分值描述重复", await RefusalAsync("RiskLatitudeScope", "Update", new { id = scopeId, input = new { Scope = 2, RiskLatitudeScopeGradings = new[] { "严重", "严重" } } }));

            // The update moves the value to 2 and replaces the texts with 一般 and 严重.
            // AddOrupdateGrading then adds 致命 and DeleteGrading removes 一般, which leaves 严重 and
            // 致命.
            await Call("RiskLatitudeScope", "Update", new { id = scopeId, input = new { Scope = 2, Description = "中", RiskLatitudeScopeGradings = new[] { "一般", "严重" } } });
            await Call("RiskLatitudeScope", "AddOrupdateGrading", new { latitudeScopeId = scopeId, input = new { Description = "致命" } });
            await Call("RiskLatitudeScope", "DeleteGrading", new { latitudeScopeId = scopeId, input = new { Description = "一般" } });

            var scope = await Call("RiskLatitudeScope", "Get", new { id = scopeId });
            Assert.Equal(2m, scope.GetProperty("scope").GetDecimal());
            // GetListByLatitude returns one row per grading text, each carrying the score value 2.
            var rows = await Call("RiskLatitudeScope", "GetListByLatitude", new { latitudeId });
            Assert.Equal(new[] { "严重", "致命" }, rows.EnumerateArray().Select(x => x.GetProperty("description").GetString()).Order());
            Assert.All(rows.EnumerateArray(), x => Assert.Equal(2m, x.GetProperty("scope").GetDecimal()));

            // Deleting the score entry empties the dimension's list.
            await Call("RiskLatitudeScope", "Delete", new { id = scopeId });
            Assert.Empty((await Call("RiskLatitudeScope", "GetList", new { riskLatitudeId = latitudeId })).EnumerateArray());
        }

        [Fact]
        public async Task A_scoring_is_totalled_by_the_script_ranked_replaced_on_resubmission_and_averaged()
        {
            var rpn = await SeedAsync();
            var latitudes = await LatitudesAsync(rpn);
            var other = Guid.NewGuid();
            // The same user submits twice for review-1: 5×8×6 = 240 first, then 2×5×6 = 60, which
            // replaces it. A second user, passed as other, submits 240.
            await SubmitAsync(rpn, latitudes, "review-1", new { P = 5, S = 8, D = 6 });
            await SubmitAsync(rpn, latitudes, "review-1", new { P = 2, S = 5, D = 6 });
            await SubmitAsync(rpn, latitudes, "review-1", new { P = 5, S = 8, D = 6 }, other);

            var mine = await Call("RiskAssessmentResult", "GetListByCreatorId", new { businessDataId = "review-1" });
            // The current user's result is 60, ranked 低风险, with three items rather than six,
            // because the resubmission replaced the earlier one.
            Assert.Equal(60m, mine.GetProperty("scope").GetDecimal());
            Assert.Equal("低风险", mine.GetProperty("riskRank").GetString());
            Assert.Equal(3, mine.GetProperty("items").GetArrayLength());

            // There is one total per submitter, 60 ranked 低风险 and 240 ranked 高风险, ordered by score
            // before comparing.
            var totals = await Call("RiskAssessmentResult", "GetListCalcResultByBusinessDataId", new { businessDataId = "review-1" });
            Assert.Equal(new[] { ("低风险", 60m), ("高风险", 240m) },
                totals.EnumerateArray().Select(x => (x.GetProperty("riskRank").GetString(), x.GetProperty("scope").GetDecimal())).OrderBy(x => x.Item2));
            // Filtering by SubmiterId returns only the other user's 240.
            var theirs = Assert.Single((await Call("RiskAssessmentResult", "GetCalcResultList", new { input = new { BusinessDataId = "review-1", SubmiterId = other } })).EnumerateArray());
            Assert.Equal(240m, theirs.GetProperty("scope").GetDecimal());
            // There are six item rows in all, three per submitter, and three of them belong to the
            // other user.
            Assert.Equal(6, (await Call("RiskAssessmentResult", "GetListByBusinessDataId", new { businessDataId = "review-1" })).GetArrayLength());
            Assert.Equal(3, (await Call("RiskAssessmentResult", "GetListCalcResultByCreatorId", new { creatorId = other, businessDataId = "review-1" })).GetArrayLength());

            // The average is (60 + 240) / 2 = 150, ranked 中风险.
            var average = await Call("RiskAssessmentResult", "GetListAvgByBusinessDataId", new { businessDataId = "review-1" });
            Assert.Equal(150m, average.GetProperty("avgScope").GetDecimal());
            Assert.Equal("中风险", average.GetProperty("riskRankName").GetString());
        }

        [Fact]
        public async Task A_scoring_is_refused_when_the_script_fails_or_a_score_has_no_rank()
        {
            var rpn = await SeedAsync();
            // The script "[K]*" cannot be evaluated, so submitting to this assessment is refused.
            var id = await CreateAssessmentAsync("BROKEN", "[K]*", "K");
            Assert.Equal("计算式计算出错", await RefusalAsync("RiskAssessmentResult", "Create",
                new { input = new { BusinessDataId = "broken-1", RiskAssessmentId = id, Items = new[] { new { RiskLatidudeId = (await LatitudesAsync(id))["K"], Scope = 2 } } } }));
            // A single P score of -1 gives a total that falls in no rank, and this is refused with
            // its own message.
            Assert.Equal("分值不在任何风险等级区间内", await RefusalAsync("RiskAssessmentResult", "Create",
                new { input = new { BusinessDataId = "broken-2", RiskAssessmentId = rpn, Items = new[] { new { RiskLatidudeId = (await LatitudesAsync(rpn))["P"], Scope = -1 } } } }));
            // The refused submission left no stored results for broken-1.
            Assert.Empty((await Call("RiskAssessmentResult", "GetListByBusinessDataId", new { businessDataId = "broken-1" })).EnumerateArray());

            // [W]*200 with W = 10 gives 2000. Unlike the -1 case this result is stored, and its
            // riskRank comes back as JSON null.
            var wide = await CreateAssessmentAsync("WIDE", "[W]*200", "W");
            await SubmitAsync(wide, await LatitudesAsync(wide), "wide-1", new { W = 10 });
            var total = await Call("RiskAssessmentResult", "GetListByCreatorId", new { businessDataId = "wide-1" });
            Assert.Equal((2000m, JsonValueKind.Null), (total.GetProperty("scope").GetDecimal(), total.GetProperty("riskRank").ValueKind));
        }
    }

    public class RiskRankTests : IClassFixture<DeviceManagementHostFactory>
    {
        private readonly DeviceManagementHostFactory _host;

        public RiskRankTests(DeviceManagementHostFactory host)
        {
            _host = host;
        }

        /// <summary>
        /// Every call goes to the RiskRank service.
        /// </summary>
        private Task<JsonElement> Call(string method, object body) => _host.CallAsync<JsonElement>("RiskRank", method, body);

        [Fact]
        public async Task Ranks_are_created_changed_listed_found_by_score_and_deleted()
        {
            // Each range has a min and a max value with a comparison symbol each: 可接受 covers 0 <=
            // score < 50, and 不可接受 covers 50 <= score <= 100.
            var low = await Call("Create", new { input = new { Name = "可接受", Color = "green", RankScopeDto = new { MinValue = 0, MinSymbol = "<=", MaxValue = 50, MaxSymbol = "<" } } });
            var high = await Call("Create", new { input = new { Name = "不可接受", Color = "red", RankScopeDto = new { MinValue = 50, MinSymbol = "<=", MaxValue = 100, MaxSymbol = "<=" } } });
            var id = high.GetProperty("id").GetGuid();
            // The update moves 不可接受's lower bound to 40 with "<", so it now covers 40 < score <=
            // 100. It also sets the rank's other fields.
            await Call("Update", new { id, input = new { Name = "不可接受", Color = "#F00", Measure = "停机整改", Evaluation = "严重", MainteabceLevels = "一级", RankScopeDto = new { MinValue = 40, MinSymbol = "<", MaxValue = 100, MaxSymbol = "<=" } } });

            var changed = await Call("Get", new { id });
            Assert.Equal(("#F00", "一级", 40m), (changed.GetProperty("color").GetString(), changed.GetProperty("mainteabceLevels").GetString(), changed.GetProperty("riskRankScopes")[0].GetProperty("minValue").GetDecimal()));
            // Score 40 fails 40 < score but meets 0 <= 40 < 50, so it finds 可接受. Score 100 meets
            // the "<=" upper bound of 不可接受.
            Assert.Equal("可接受", (await Call("GetRiskRankByScope", new { scope = 40 })).GetProperty("name").GetString());
            Assert.Equal("不可接受", (await Call("GetRiskRankByScope", new { scope = 100 })).GetProperty("name").GetString());

            // Skipping one of the two ranks returns 不可接受, second in list order, while totalCount
            // still counts both.
            var page = await Call("GetList", new { input = new { SkipCount = 1, MaxResultCount = 1 } });
            Assert.Equal(2, page.GetProperty("totalCount").GetInt64());
            Assert.Equal("不可接受", page.GetProperty("items")[0].GetProperty("name").GetString());

            // After 可接受 is deleted, one rank remains.
            await Call("Delete", new { id = low.GetProperty("id").GetGuid() });
            Assert.Equal(1, (await Call("GetList", new { input = new { MaxResultCount = 10 } })).GetProperty("totalCount").GetInt64());
        }
    }
}
