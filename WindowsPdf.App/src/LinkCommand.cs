namespace WindowsPdf.App;

// What a link's menu decided, so the window can act on one answer whichever
// surface produced it.
enum LinkCommand { Open, Copy, Edit, Remove, Keep }
