/*
 * The question-bank code rule that decides whether a text notice loads a paper. The paper itself
 * (PaperFeed, QuestionBank's image decoding) needs WPF bitmaps, which Mono lacks.
 */
using ScreenNotice;
using Xunit;

public class QuestionBankTests
{
    [Fact]
    public void CodeNeedsLettersAndDigitsAndALabelOfItsLength()
    {
        Assert.Equal("AB12", QuestionBank.Parse(" 卷码: ab12 "));
        Assert.Equal("AB12CD", QuestionBank.Parse("题码：AB12CD"));
        Assert.Null(QuestionBank.Parse("题码 AB12"));
        Assert.Null(QuestionBank.Parse("123456"));
        Assert.Null(QuestionBank.Parse("卷码 AB12 请做"));
    }
}
