/*
 * Checks how notice sources become lists of NoticeItem: a JSON feed read by NoticeFeedService and
 * a Notion data-source query made by NotionService. Each service gets an HttpClient built on a
 * ReplyHandler, which answers with the canned reply written in the test and records every request.
 * The tests pin down which entries are kept, how titles and dates are picked, and what happens
 * with a non-JSON page, placeholder configuration and a failed status.
 */
using DralaTra.Models;
using DralaTra.Services;

namespace DralaTra.Tests;

public sealed class NoticeTests
{
    [Fact]
    public async Task TheJsonFeedKeepsTheFirstFourTitledNotices()
    {
        // Six entries: full fields, then subject and dateText in place of title and date, an empty
        // title, a name, and two plain titles. Four are expected, so the empty title is skipped
        // and the last entry falls past the cap.
        var handler = new ReplyHandler(_ => ReplyHandler.Json("""
            {"notices": [
              {"title": "점검 안내", "date": "2026-12-01T09:00:00+09:00", "body": "서버 점검", "level": "긴급", "url": "https://example.com/a"},
              {"subject": "둘", "dateText": "어제"}, {"title": ""}, {"name": "셋"}, {"title": "넷"}, {"title": "다섯"}
            ]}
            """));

        var notices = await new NoticeFeedService(new HttpClient(handler)).LoadAsync();

        Assert.Equal(new[] { "점검 안내", "둘", "셋", "넷" }, notices.Select(notice => notice.Title));
        // The timestamp is expected cut down to its date part, while body, level and url are
        // carried over unchanged.
        Assert.Equal(new NoticeItem("점검 안내", "2026-12-01", "서버 점검", "긴급", "https://example.com/a"), notices[0]);
        Assert.Equal("어제", notices[1].DateText);
    }

    [Fact]
    public async Task TheFeedAnswersAnHtmlPageWithNoNotices()
    {
        // The reply has the default success status but an HTML body, and the expected result is an
        // empty list rather than an exception.
        var handler = new ReplyHandler(_ => new HttpResponseMessage { Content = new StringContent("<html>error</html>") });

        Assert.Empty(await new NoticeFeedService(new HttpClient(handler)).LoadAsync());
    }

    [Fact]
    public async Task NotionPagesBecomeNotices()
    {
        // The title is split over two plain_text runs that are expected joined; the second page
        // has an empty title array and is expected dropped.
        var handler = new ReplyHandler(_ => ReplyHandler.Json("""
            {"results": [
              {"properties": {
                "제목": {"title": [{"plain_text": "패치 "}, {"plain_text": "노트"}]},
                "작성일": {"date": {"start": "2026-12-10"}},
                "본문": {"rich_text": [{"plain_text": "내용"}]},
                "중요도": {"select": {"name": "■ 중요"}},
                "링크": {"url": "https://example.com/p"}}},
              {"properties": {"제목": {"title": []}}}
            ]}
            """));
        var configuration = new AppConfiguration { NotionApiToken = "token", NotionDataSourceId = "source" };

        var notices = await new NotionService(new HttpClient(handler)).GetLatestNoticesAsync(configuration);

        // The expected level is not the select name as it appears in the reply.
        Assert.Equal(new NoticeItem("패치 노트", "2026-12-10", "내용", "공지", "https://example.com/p"), Assert.Single(notices));
        // The configured data source id is expected inside the query path.
        Assert.Equal("https://api.notion.com/v1/data_sources/source/query", handler.Requests[0].RequestUri!.ToString());
    }

    [Fact]
    public async Task ShippedPlaceholdersMakeNoNotionRequest()
    {
        // Any request would throw from the handler, so the empty result shows the placeholder
        // values stop the service before it sends anything.
        var handler = new ReplyHandler(_ => throw new InvalidOperationException("no request expected"));
        var configuration = new AppConfiguration { NotionApiToken = "PASTE_NOTION_API_TOKEN", NotionDataSourceId = "PASTE_NOTION_DATA_SOURCE_ID" };

        Assert.Empty(await new NotionService(new HttpClient(handler)).GetLatestNoticesAsync(configuration));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task AFailedNotionReplyIsThrownWithItsStatus()
    {
        // Unlike the feed, a failed Notion status is expected to throw, with the status code in
        // the message.
        var handler = new ReplyHandler(_ => ReplyHandler.Json("{}", System.Net.HttpStatusCode.Unauthorized));
        var configuration = new AppConfiguration { NotionApiToken = "token", NotionDataSourceId = "source" };

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new NotionService(new HttpClient(handler)).GetLatestNoticesAsync(configuration));
        Assert.Contains("HTTP 401", error.Message);
    }
}
