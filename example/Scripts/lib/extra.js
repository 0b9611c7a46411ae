var extra = { answer: 42 };
