var util = { greet: function (name) { return "hello " + name; } };
