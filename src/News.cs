namespace PriveRex;

/// <summary>A run of news text with its formatting.</summary>
public record NewsRun(string Text, bool Bold, bool Under, bool Strike);

/// <summary>One block of a news page.</summary>
public record NewsBlock(
    string Type,
    string Align,
    List<NewsRun>? Runs,          // text / heading
    List<List<NewsRun>>? Items,   // list items
    int Width,
    byte[]? Image);               // image file bytes
