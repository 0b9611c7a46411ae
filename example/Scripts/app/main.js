/// <reference path="../lib/util.js"/>
var greeting = util.greet("main");
