/*
 * A page of query results with its totals. TotalPages rounds up, so Total 21 with PageSize 10
 * gives 3, and it is 0 when PageSize is not positive.
 */
namespace MAX.Framework.Commons;

public class PageData<T>
{
    public List<T> List { get; set; } = new();

    public long Total { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }

    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(Total / (double)PageSize) : 0;

    public PageData() { }

    public PageData(List<T> list, long total, int pageIndex, int pageSize)
    {
        List = list;
        Total = total;
        PageIndex = pageIndex;
        PageSize = pageSize;
    }
}
