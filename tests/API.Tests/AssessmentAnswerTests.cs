using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using API.Services;
using Models;

namespace API.Tests;

/// <summary>The upsert and its server-side marking engine.</summary>
[Collection("api")]
public class AssessmentAnswerTests(ApiFactory factory)
{
    /// <summary>
    /// Answer ids are read back by callers and sent as option ids, so they must be the ones saved
    /// here.
    /// </summary>
    private async Task<Guid> NewQuestionAsync(string type, int marks, bool partialCredit, params Answer[] answers)
    {
        using var db = factory.NewContext();
        var question = new Question { TestId = PreloadedData.SampleTestId, QuestionText = type, QuestionType = type, Marks = marks, AllowPartialCredit = partialCredit };
        db.Questions.Add(question);
        foreach (var answer in answers)
        {
            answer.QuestionId = question.Id;
            db.Answers.Add(answer);
        }
        await db.SaveChangesAsync();
        return question.Id;
    }

    /// <summary>
    /// Every call starts a new attempt, so answers from one test never upsert another's.
    /// </summary>
    private async Task<(HttpClient Client, string AttemptId)> NewAttemptAsync()
    {
        var client = await factory.LoginAsync("demo.student3");
        var attempt = await (await client.PostAsJsonAsync("/api/TestAttempt",
            new { testId = PreloadedData.SampleTestId, studentId = PreloadedData.DemoUserId(7), attemptNumber = 1 })).Json();
        return (client, attempt.Str("id"));
    }

    private static async Task<JsonElement> AnswerAsync(HttpClient client, string attemptId, Guid questionId, string type, string? text) =>
        await (await client.PostAsJsonAsync("/api/AssessmentAnswer",
            new { testAttemptId = attemptId, questionId, questionType = type, answerText = text })).Json();

    /// <summary>
    /// JSON null stays null, so an unmarked answer can be told apart from one marked zero.
    /// </summary>
    private static (bool? IsCorrect, decimal? Marks) Verdict(JsonElement answer) =>
        (answer.GetProperty("isCorrect").ValueKind == JsonValueKind.Null ? null : answer.GetProperty("isCorrect").GetBoolean(),
         answer.GetProperty("marksObtained").ValueKind == JsonValueKind.Null ? null : answer.GetProperty("marksObtained").GetDecimal());

    [Fact]
    public async Task Upsert_CreatesThenUpdatesTheOneAnswer_AndItsLookUpsFindIt()
    {
        var (client, attemptId) = await NewAttemptAsync();
        var paris = new Answer { AnswerText = "Paris", IsCorrect = true };
        var questionId = await NewQuestionAsync("MultipleChoice", 5, false, paris, new Answer { AnswerText = "Rome" });

        // A random GUID matches no option, so the answer is marked wrong with zero marks.
        var created = await client.PostAsJsonAsync("/api/AssessmentAnswer",
            new { testAttemptId = attemptId, questionId, questionType = "MultipleChoice", answerText = Guid.NewGuid().ToString() });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var first = await created.Json();
        Assert.Equal((false, 0m), Verdict(first));

        // A MultipleChoice answer is the chosen option's id, not its text.
        var updated = await AnswerAsync(client, attemptId, questionId, "MultipleChoice", paris.Id.ToString());
        Assert.Equal((true, 5m), Verdict(updated));
        // A second post for the same attempt and question updates the row rather than adding one.
        Assert.Equal(first.Str("id"), updated.Str("id"));

        Assert.Single((await (await client.GetAsync($"/api/AssessmentAnswer/attempt/{attemptId}")).Json()).EnumerateArray());
        Assert.Single((await (await client.GetAsync($"/api/AssessmentAnswer/attempt/{attemptId}/type/MultipleChoice")).Json()).EnumerateArray());
        Assert.Equal(updated.Str("id"), (await (await client.GetAsync($"/api/AssessmentAnswer/attempt/{attemptId}/question/{questionId}")).Json()).Str("id"));
        // Listing every answer is closed to students.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/AssessmentAnswer")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/AssessmentAnswer/{updated.Str("id")}")).StatusCode);
    }

    [Fact]
    public async Task TrueFalseAndFillInBlank_AreMarkedByTextIgnoringCase()
    {
        var (client, attemptId) = await NewAttemptAsync();
        var trueFalse = await NewQuestionAsync("TrueFalse", 3, false, new Answer { AnswerText = "True", IsCorrect = true }, new Answer { AnswerText = "False" });
        var blank = await NewQuestionAsync("FillInBlank", 4, false, new Answer { AnswerText = "Compiler", IsCorrect = true });

        // "true" against "True" and " compiler " against "Compiler": case and surrounding spaces
        // are ignored.
        Assert.Equal((true, 3m), Verdict(await AnswerAsync(client, attemptId, trueFalse, "TrueFalse", "true")));
        Assert.Equal((true, 4m), Verdict(await AnswerAsync(client, attemptId, blank, "FillInBlank", " compiler ")));
        var wrong = await AnswerAsync(client, attemptId, blank, "FillInBlank", "linker");
        Assert.Equal((false, 0m), Verdict(wrong));
        // A wrong answer gets feedback that starts with the expected text.
        Assert.StartsWith("Expected answer: Compiler", wrong.Str("instructorFeedback"));
        var rightAgain = await AnswerAsync(client, attemptId, blank, "FillInBlank", "compiler");
        // The feedback is cleared once the answer is right again.
        Assert.Equal(((true, 4m), JsonValueKind.Null), (Verdict(rightAgain), rightAgain.GetProperty("instructorFeedback").ValueKind));
    }

    [Fact]
    public async Task MultipleAnswer_IsAllOrNothing_UnlessPartialCreditIsAllowed()
    {
        var (client, attemptId) = await NewAttemptAsync();
        // Fresh instances for each question, since NewQuestionAsync assigns each answer's
        // QuestionId.
        Answer[] Options() => [new() { AnswerText = "A", IsCorrect = true }, new() { AnswerText = "B", IsCorrect = true }, new() { AnswerText = "C" }];
        var strictOptions = Options();
        var partialOptions = Options();
        var strict = await NewQuestionAsync("MultipleAnswer", 10, false, strictOptions);
        var partial = await NewQuestionAsync("MultipleAnswer", 10, true, partialOptions);

        // Without partial credit, one of two right options still earns nothing.
        Assert.Equal((false, 0m), Verdict(await AnswerAsync(client, attemptId, strict, "MultipleAnswer", $"{strictOptions[0].Id}")));
        // One right and one wrong choice cancel out; one right of two is half the marks.
        Assert.Equal((false, 0m), Verdict(await AnswerAsync(client, attemptId, partial, "MultipleAnswer", $"{partialOptions[0].Id},{partialOptions[2].Id}")));
        // One of two right options with none wrong earns 10 × 1/2 = 5 but is not correct.
        Assert.Equal((false, 5m), Verdict(await AnswerAsync(client, attemptId, partial, "MultipleAnswer", $"{partialOptions[1].Id}")));
        // Order and spaces after the comma do not matter.
        Assert.Equal((true, 10m), Verdict(await AnswerAsync(client, attemptId, partial, "MultipleAnswer", $"{partialOptions[1].Id}, {partialOptions[0].Id}")));
    }

    [Fact]
    public async Task Matching_AcceptsJsonPairs_AndTheLegacyFormat_WithProportionalMarks()
    {
        var (client, attemptId) = await NewAttemptAsync();
        var questionId = await NewQuestionAsync("Matching", 6, false,
            new Answer { MatchPairLeft = "HTML", MatchPairRight = "structure" },
            new Answer { MatchPairLeft = "CSS", MatchPairRight = "styling" });

        // The JSON form matches right-hand items ignoring case ("Structure" against "structure").
        var json = JsonSerializer.Serialize(new[] { new { LeftItem = "HTML", SelectedRight = "Structure" }, new { LeftItem = "CSS", SelectedRight = "styling" } });
        Assert.Equal((true, 6m), Verdict(await AnswerAsync(client, attemptId, questionId, "Matching", json)));
        // The "left:right" comma form. One of two pairs right gives 6 × 1/2 = 3.
        Assert.Equal((false, 3m), Verdict(await AnswerAsync(client, attemptId, questionId, "Matching", "HTML:structure,CSS:logic")));
        // A repeated pair counts once, so this is still 3, not 6.
        Assert.Equal((false, 3m), Verdict(await AnswerAsync(client, attemptId, questionId, "Matching", "HTML:structure,HTML:structure")));
    }

    [Fact]
    public async Task Essay_IsLeftUnmarked_EvenWithMarksInTheBody_AndAManualGradeIsKeptWhenTheAnswerChanges()
    {
        var (client, attemptId) = await NewAttemptAsync();
        var essay = await NewQuestionAsync("Essay", 15, true, new Answer { AnswerText = "Rubric" });
        // The isCorrect and marksObtained sent by the client are ignored; an essay stays unmarked.
        var selfMarked = await client.PostAsJsonAsync("/api/AssessmentAnswer",
            new { testAttemptId = attemptId, questionId = essay, questionType = "Essay", answerText = "Polymorphism is...", isCorrect = true, marksObtained = 15 });
        Assert.Equal(((bool?)null, (decimal?)null), Verdict(await selfMarked.Json()));

        var trueFalse = await NewQuestionAsync("TrueFalse", 3, false, new Answer { AnswerText = "True", IsCorrect = true });
        var saved = await AnswerAsync(client, attemptId, trueFalse, "TrueFalse", "False");
        // Stands in for an instructor grading the answer by hand.
        using (var db = factory.NewContext())
        {
            var row = await db.AssessmentAnswers.FindAsync(Guid.Parse(saved.Str("id")));
            row!.GradedBy = PreloadedData.DemoUserId(2);
            row.IsCorrect = true;
            row.MarksObtained = 2;
            await db.SaveChangesAsync();
        }

        // "Maybe" would be marked wrong, yet the manual grade of (true, 2) is kept.
        var changed = await AnswerAsync(client, attemptId, trueFalse, "TrueFalse", "Maybe");
        Assert.Equal((true, 2m), Verdict(changed));
        Assert.Equal("Maybe", changed.Str("answerText"));
    }

    [Fact]
    public async Task UnknownAttemptOrQuestion_IsA422()
    {
        var (client, attemptId) = await NewAttemptAsync();
        var questionId = await NewQuestionAsync("TrueFalse", 1, false, new Answer { AnswerText = "True", IsCorrect = true });

        // An unknown id gives 422, and the message names the field.
        var noAttempt = await client.PostAsJsonAsync("/api/AssessmentAnswer", new { testAttemptId = Guid.NewGuid(), questionId, questionType = "TrueFalse", answerText = "True" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, noAttempt.StatusCode);
        Assert.Contains("TestAttemptId", (await noAttempt.Json()).Str("message"));

        var noQuestion = await client.PostAsJsonAsync("/api/AssessmentAnswer", new { testAttemptId = attemptId, questionId = Guid.NewGuid(), questionType = "TrueFalse", answerText = "True" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, noQuestion.StatusCode);
        Assert.Contains("QuestionId", (await noQuestion.Json()).Str("message"));
    }
}
