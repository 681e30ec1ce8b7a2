namespace WindowsPdf.App;

// A defined form field the reader lists, with just the shape its values need.
enum FieldKind { Text, Password, Choice, Check }
